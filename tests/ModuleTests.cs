using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandQ;
using MbnApi;
using Xunit;
using static CommandQ.Declaration;

public class ModuleTests
{
    /// <summary>
    /// This is a bare [qmi] header: a qmi section with no key = value lines, so
    /// SimulatedModule.Value("qmi", key) finds nothing in it.
    /// </summary>
    private static readonly string[] NoQmi = { "[qmi]" };

    public ModuleTests()
    {
        TestEnv.Init();
    }

    [Fact]
    public void ReadinessNeedsQmiUntilTheLastAttempt()
    {
        IMbnInterface module = TestEnv.Module();
        // The two runs differ in the fourth constructor argument, 1 and then 2. Without QMI
        // values, the second run is still expected to succeed, but with a different Ready_State
        // byte and a logged failure of attempt 1.
        TaskItem item = new TaskItem(module, Cmds.CheckQmiAtReady, null, 1, 0);
        item.Execute();
        Assert.Equal(0, item.Result);
        Assert.Equal((byte)0x07, item.Output["Ready_State"]);

        module = TestEnv.Module(NoQmi);
        item = new TaskItem(module, Cmds.CheckQmiAtReady, null, 2, 0);
        item.Execute();
        Assert.Equal(0, item.Result);
        Assert.Equal((byte)0x04, item.Output["Ready_State"]);
        Assert.True(TestEnv.Log.Has("failed on attempt 1"));
    }

    [Fact]
    public void IdentityComesFromQmiOrElseFromMbimAt()
    {
        IMbnInterface module = TestEnv.Module(null, "Model = EM8695", "Model = EM8695-Q");
        var reads = new Dictionary<Cmds, string> { { Cmds.GetModelName, "Model_Name" }, { Cmds.GetSwVersion, "Sw_Ver" },
            { Cmds.GetFsn, "Fsn" }, { Cmds.GetSku, "Sku" }, { Cmds.GetOemPriInfo, "Oem_Ver" } };
        var expected = new[] { "EM8695-Q", "01.07.00.00", "4C0451234567", "1103", "001.002_003" };
        Assert.Equal(expected, reads.Select(r => (string)TestEnv.Run(r.Key, null, module).Output[r.Value]));
        Assert.All(reads.Keys, cmd => Assert.Equal(0, TestEnv.Run(cmd, null, module).CmdType));

        module = TestEnv.Module(NoQmi);
        // Without QMI values, only the model name is expected to differ. The software version,
        // FSN, SKU and OEM PRI version are expected to come out the same from either path.
        expected[0] = "EM8695";
        Assert.Equal(expected, reads.Select(r => (string)TestEnv.Run(r.Key, null, module).Output[r.Value]));
        Assert.All(reads.Keys, cmd => Assert.Equal(1, TestEnv.Run(cmd, null, module).CmdType));
    }

    [Theory]
    [InlineData("310410", "ATT", true)]
    [InlineData("50501", "TELSTRA", false)]
    [InlineData("310999", "GENERIC", true)]
    [InlineData("99999", "GENERIC", false)]
    public void CurrentCarrierComesFromTheHomeProvider(string provider, string carrier, bool nam)
    {
        // AutoSimMatched is 1 here, against 0 in the next test, where the carrier is expected to
        // come from the module's firmware line instead of the home provider.
        TestEnv.Registry("AutoSimMatched", 1, "AutoFwUpdated", 1);
        IMbnInterface module = TestEnv.Module(null, "HomeProvider = 310410", "HomeProvider = " + provider);

        TaskItem item = TestEnv.Run(Cmds.GetCurrentCarrier, null, module);

        Assert.Equal(0, item.Result);
        Assert.Equal(carrier, item.Output["Current_Carrier"]);
        Assert.Equal(nam, item.Output["Current_Carrier_Is_Nam"]);
    }

    [Fact]
    public void WithoutAutoSimTheCarrierIsTheModulesOwn()
    {
        TestEnv.Registry("AutoSimMatched", 0, "AutoFwUpdated", 1);
        IMbnInterface module = TestEnv.Module(null, "FirmwareCurrent = 01.07.00.00, GENERIC", "FirmwareCurrent = 01.07.00.00, VERIZON");

        Assert.Equal("VERIZON", TestEnv.Run(Cmds.GetCurrentCarrier, null, module).Output["Current_Carrier"]);
    }

    [Fact]
    public void AnAtReplyWithErrorFails()
    {
        TestEnv.Registry("AutoSimMatched", 1);
        IMbnInterface module = TestEnv.Module(NoQmi, "configuration: TELSTRA_REL", "ERROR");

        // A reply containing ERROR is expected to fail the whole command as APP_RETURN_FAIL.
        Assert.Equal((int)ResultCode.APP_RETURN_FAIL, TestEnv.Run(Cmds.GetCurrentCarrier, null, module).Result);
    }

    [Fact]
    public void ModuleInfoIsReadAndSet()
    {
        IMbnInterface module = TestEnv.Module(NoQmi);
        TaskItem firmware = TestEnv.Run(Cmds.GetModuleInfo_QC511, null, module);
        var slots = (List<Fw_Slot_Info>)firmware.Output["Fw_Infos"];
        Assert.Equal(new[] { "01.07.00.00", "01.08.00.00" }, slots.Select(s => s.version));
        Assert.Equal(1u, slots.Single(s => s.actived).slot);
        var pri = ((List<Carrier_Pri_Version>)firmware.Output["CaPri_Infos"]).Single();
        Assert.Equal(("GENERIC", "01.07.00.00", "002.001_000"), (pri.carrier_name, pri.version, pri.capri_version));

        TaskItem current = TestEnv.Run(Cmds.GetModuleInfo, null, module);
        Assert.Equal(new object[] { 1, "01.07.00.00", "GENERIC", "002.001_000" },
            new[] { current.CmdType, current.Output["Fw_Ver"], current.Output["Carrier_In_Module"], current.Output["CaPri_Ver_In_Module"] });
        // GetMisMatched is expected to be false at first and true after SetPreferCarrier makes ATT
        // the preferred carrier, which CMD_GET_PREF_MODULE_INFO then reports.
        Assert.False((bool)TestEnv.Run(Cmds.GetMisMatched, null, module).Output["Mismatched"]);

        module = TestEnv.Module();
        var preferAtt = new Dictionary<string, string> { { "Fw_Ver", "01.08.00.00" }, { "Carrier_In_Module", "ATT" }, { "CaPri_Ver_In_Module", "002.002_000" } };
        Assert.Equal(0, TestEnv.Run(Cmds.SetPreferCarrier, preferAtt, module).CmdType);
        Assert.Equal("ATT", TestEnv.Run(Cmds.CMD_GET_PREF_MODULE_INFO, null, module).Output["Carrier_In_Module"]);
        Assert.True((bool)TestEnv.Run(Cmds.GetMisMatched, null, module).Output["Mismatched"]);
    }

    [Fact]
    public void AutoSimIsTurnedOffOnlyWhenItIsOn()
    {
        IMbnInterface module = TestEnv.Module();
        // The default module is expected to have AUTO-SIM off already. Only the variant whose
        // preferred carrier is AUTO-SIM turns it off, and after that the preferred carrier reads
        // GENERIC.
        Assert.Equal((int)ResultCode.AUTO_SIM_ALREADY_DISABLED, TestEnv.Run(Cmds.SetAutoSimOff, null, module).Result);

        module = TestEnv.Module(null, "FirmwarePreferred = 01.07.00.00, GENERIC", "FirmwarePreferred = 01.07.00.00, AUTO-SIM");
        Assert.Equal(0, TestEnv.Run(Cmds.SetAutoSimOff, null, module).Result);
        Assert.Equal("GENERIC", TestEnv.Run(Cmds.CMD_GET_PREF_MODULE_INFO, null, module).Output["Carrier_In_Module"]);
    }

    [Fact]
    public void SettingsOnTheModuleAreReadAndWritten()
    {
        IMbnInterface module = TestEnv.Module();
        Assert.Equal(1, TestEnv.Run(Cmds.CMD_GET_GPS_ANTENNA, null, module).Output["Gps_Antenna"]);
        Assert.Equal(0, TestEnv.Run(Cmds.CMD_SET_GPS_ANTENNA, (byte)2, module).Result);
        Assert.Equal(2, TestEnv.Run(Cmds.CMD_GET_GPS_ANTENNA, null, module).Output["Gps_Antenna"]);

        Assert.Equal("0000010D", TestEnv.Run(Cmds.GetUsbcomp, null, module).Output["Usbcomp"]);
        Assert.Equal(1, TestEnv.Run(Cmds.SetUsbcomp, "70C", module).CmdType);
        Assert.Equal((int)ResultCode.COM_OPEN_FAIL, TestEnv.Run(Cmds.SetUsbcomp, "00000303", module).Result);

        Assert.Equal((int)ResultCode.MODEM_VALUE_VALID, TestEnv.Run(Cmds.OemGpsModeSwitching, null, module).Result);
        module = TestEnv.Module(null, "OemPriInfo = 2", "OemPriInfo = 1");
        Assert.Equal((int)ResultCode.MODEM_VALUE_INVALID, TestEnv.Run(Cmds.OemGpsModeSwitching, null, module).Result);
    }

    [Fact]
    public void ResetAndBootHoldActOnTheModule()
    {
        IMbnInterface module = TestEnv.Module(NoQmi);
        Assert.Equal(1, TestEnv.Run(Cmds.ResetModuleByQmi, null, module).CmdType);

        module = TestEnv.Module();
        Assert.Equal(0, TestEnv.Run(Cmds.FastBootFlashing, null, module).Result);
        Assert.True(SimulatedModule.InBootHold);
        // In boot-hold, SimulatedModule.Interface gives null, and with no interface GetInterfaces
        // is expected to throw COMException.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => new MbnInterfaceManager().GetInterfaces());
    }

    [Fact]
    public void FastbootFlashesTheFilesAndSkipsTheModulesOwn()
    {
        IMbnInterface module = TestEnv.Module();
        Assert.Equal((int)ResultCode.FASTBOOT_NO_DEVICE, TestEnv.Run(Cmds.GetFastbootDevices, null).Result);
        TestEnv.Run(Cmds.FastBootFlashing, null, module);

        TaskItem ready = TestEnv.Run(Cmds.GetFastbootDevices, null);
        // The serial listed is the FSN value from the module file's [qmi] section, the same one
        // GetFsn reports in the identity test.
        Assert.Equal("4C0451234567", ((Fastboot_Ready_Info)ready.Output["Fastboot_Is_Ready"]).deviceSN);

        string folder = TestEnv.Folder("flash");
        string mcf = TestEnv.Image(folder, "att.mcf", carriers: new[] { "01.08.00.00_ATT_002.002_000" });
        string fwi = TestEnv.Image(folder, "fw.fwi", fwi: new[] { "01.08.00.00" });
        // The list holds four entries. Only the two file paths are expected to be flashed, and the
        // entries ending in _InModule are not sent to fastboot.
        var input = new FastbootFlashInput { getFastbootSN = () => "4C0451234567", firmwareFileList = new List<string> { "PRI_ATT_InModule", mcf, "FW_01.08.00.00_InModule", fwi } };
        TaskItem flash = TestEnv.Run(Cmds.FastBootFlashingFile, input);

        Assert.Equal(0, flash.Result);
        Assert.True((bool)flash.Output["Fastboot_Flash"]);
        Assert.Equal(new[] { "mcf\t" + mcf, "fwi\t" + fwi }, File.ReadAllLines(SimulatedModule.FlashedPath));
        // The reboot at the end deletes the state file, which takes the module out of boot-hold.
        Assert.False(SimulatedModule.InBootHold);
    }

    [Fact]
    public void TheFlashComboNamesTheStepThatFailed()
    {
        string folder = TestEnv.Folder("combo");
        string fwi = TestEnv.Image(folder, "fw.fwi", fwi: new[] { "01.08.00.00" });
        IMbnInterface module = TestEnv.Module();
        TaskItem done = TestEnv.Run(Cmds.CheckMd5, new List<string> { fwi }, module);
        Assert.Equal(0, done.Result);
        // CheckMd5 is expected to go through the steps that Combo_Command names below:
        // FastBootFlashing, CMD_FASTBOOT_IS_READY and FastBootFlashingFile. On success the image
        // is listed with partition fwi.
        Assert.Equal(new[] { "fwi\t" + fwi }, File.ReadAllLines(SimulatedModule.FlashedPath));

        module = TestEnv.Module();
        TaskItem missing = TestEnv.Run(Cmds.CheckMd5, new List<string> { Path.Combine(folder, "gone.fwi") }, module);
        Assert.Equal((int)ResultCode.FAIL, missing.Result);
        Assert.Equal(Cmds.FastBootFlashingFile, missing.Output["Combo_Command"]);

        module = TestEnv.Module(NoQmi, "[at at!boothold]", "[at at!unused]");
        TaskItem noHold = TestEnv.Run(Cmds.CheckMd5, new List<string> { fwi }, module);
        // With no [at at!boothold] section, SimulatedModule.AtReply answers ERROR and never enters
        // boot-hold, so the first step is the one named.
        Assert.Equal(Cmds.FastBootFlashing, noHold.Output["Combo_Command"]);

        // A fastboot that cannot run is a failed readiness step, not one to retry.
        Settings settings = Declaration._settings;
        // Only the fastboot path changes here; Hwid, Mbim and Registry are carried over from the
        // current settings.
        Declaration._settings = new Settings(new Fastboot_Settings(Path.Combine(folder, "none.exe")), settings.Hwid, settings.Mbim, settings.Registry);
        module = TestEnv.Module();
        TaskItem noFastboot = TestEnv.Run(Cmds.CheckMd5, new List<string> { fwi }, module);
        Assert.Equal((int)ResultCode.FAIL, noFastboot.Result);
        Assert.Equal(Cmds.CMD_FASTBOOT_IS_READY, noFastboot.Output["Combo_Command"]);
    }

    [Fact]
    public void TheSerialFallbackReportsAMissingOrClosedPort()
    {
        TestEnv.Module();
        Assert.Equal((int)ResultCode.COM_OPEN_FAIL, TestEnv.Run(Cmds.GetModelName, null).Result);

        TestEnv.Module(new[] { "[wmi Win32_POTSModem]" });
        Assert.Equal((int)ResultCode.COM_NOT_EXIST, TestEnv.Run(Cmds.GetModelName, null).Result);
    }
}
