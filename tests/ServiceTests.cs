/*
 * Runs whole rounds of the service against the simulated module. Each test writes a module file
 * and images, sets the registry, starts the service through its non-public OnStart by reflection,
 * and polls the shared MemoryLog for the lines that mark progress or the round's end. Results come
 * from the simulated module's flashed list and the messages file. Dispose calls OnStop so that a
 * started service stops before the next test begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CommandQ;
using MbnApi;
using Xunit;

/// <summary>
/// Whole switching rounds of the service, built as its Main builds it and started as the service
/// host starts it, against the simulated module.
/// </summary>
public class ServiceTests : IDisposable
{
    /// <summary>
    /// The messages file in the build folder; it is deleted in the constructor so each test sees
    /// only its own messages.
    /// </summary>
    private static readonly string Messages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CallaRexNotifier_EM86.messages");
    /// <summary>
    /// Each instance gets a new folder, so image files never carry over between tests.
    /// </summary>
    private readonly string images = TestEnv.Folder("service");
    private SyvoVo.SyvoVo service;

    public ServiceTests()
    {
        TestEnv.Init();
        File.Delete(Messages);
    }

    /// <summary>
    /// Set by Images and compared with the flashed list.
    /// </summary>
    private string Oem, Mcf, Fwi;

    private void Images()
    {
        Oem = TestEnv.Image(images, "OEM_1103.sop", oemVersion: "001.002_004");
        Mcf = TestEnv.Image(images, "ATT.mcf", carriers: new[] { "01.08.00.00_ATT_002.002_000" });
        Fwi = TestEnv.Image(images, "FW.fwi", fwi: new[] { "01.08.00.00" });
    }

    private void Registry(params object[] changes)
    {
        var values = new Dictionary<string, object> { { "AutoSimMatched", 1 }, { "AutoFwUpdated", 1 }, { "ImgLocation", images },
            { "ATT", "01.08.00.00" }, { "OEMPriUpgrade", "1" }, { "SkuId", "1103" } };
        for (int i = 0; i < changes.Length; i += 2)
        {
            // A null value removes that default, so a test can leave a setting out entirely.
            if (changes[i + 1] == null) values.Remove((string)changes[i]); else values[(string)changes[i]] = changes[i + 1];
        }
        // Flattened back into the name and value pairs that TestEnv.Registry takes. It deletes the
        // key first, so only these values remain.
        TestEnv.Registry(values.SelectMany(v => new[] { v.Key, v.Value }).ToArray());
    }

    /// <summary>Builds the service as Main does and starts it as the service host does.</summary>
    private void Start()
    {
        service = new SyvoVo.SyvoVo();
        // Points the log at MemoryLog after the service is built, so the lines the service writes
        // reach the asserts.
        Declaration._logWriter = TestEnv.Log;
        // OnStart is not public, so it is called by reflection with an empty argument list.
        typeof(SyvoVo.SyvoVo).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
    }

    /// <summary>Starts the service and waits for the round's END line.</summary>
    private void Round()
    {
        Start();
        // Polls up to 300 times at 100 ms, about thirty seconds.
        for (int i = 0; i < 300 && !TestEnv.Log.Has("= END ="); i++)
        {
            Thread.Sleep(100);
        }
        // The extra wait lets lines written right after END land before the asserts.
        Thread.Sleep(300);
        Assert.True(TestEnv.Log.Has("= END ="));
    }

    private static string[] Flashed()
    {
        // Each flashed line is tab-separated, and the second field is the image path, in flashing
        // order.
        return File.Exists(SimulatedModule.FlashedPath) ? File.ReadAllLines(SimulatedModule.FlashedPath).Select(l => l.Split('\t')[1]).ToArray() : new string[0];
    }

    private static string[] Notified()
    {
        return File.Exists(Messages) ? File.ReadAllLines(Messages) : new string[0];
    }

    public void Dispose()
    {
        // Only a started service is stopped. The USB test calls Dispose in the middle, and the
        // second round replaces the field.
        if (service != null)
        {
            typeof(SyvoVo.SyvoVo).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        }
    }

    [Fact]
    public void ARoundFlashesTheChosenImagesAndChecksTheModuleAfterItsReset()
    {
        TestEnv.Module();
        Images();
        Registry();

        Round();
        // The service does not wait for the Rebooted message to be taken.
        for (int i = 0; i < 50 && Notified().Length < 4; i++) Thread.Sleep(100);

        // Flashing order is OEM, then carrier, then firmware.
        Assert.Equal(new[] { Oem, Mcf, Fwi }, Flashed());
        Assert.Equal(new[] { "Start_Download", "Downloading", "Rebooting", "Rebooted" }, Notified());
        Assert.True(TestEnv.Log.Has("misMatched: False"));
        Assert.False(SimulatedModule.InBootHold);
    }

    [Fact]
    public void ASkuTheInstallerDoesNotListSwitchesNothing()
    {
        // The module reports SKU 1200 while the installer value stays at 1103.
        TestEnv.Module(null, "SKU = 1103", "SKU = 1200");
        Images();
        Registry();

        Start();
        for (int i = 0; i < 100 && !TestEnv.Log.Has("is not match with the installer"); i++) Thread.Sleep(100);

        Assert.True(TestEnv.Log.Has("Current Sku in module: 1200 is not match with the installer: 1103"));
        Assert.Empty(Flashed());
    }

    [Fact]
    public void WithBothAutoOptionsOffOnlyAChangedUsbCompositionReboots()
    {
        // The module reports 0000030D while the preference is 0000050C.
        TestEnv.Module(null, "Interface bitmask: 0000010D", "Interface bitmask: 0000030D");
        Registry("AutoSimMatched", 0, "AutoFwUpdated", 0, "USBComp", "0000050C");
        Round();
        // The RmNet bit of the preference is cleared and the module's network type (0x03) kept.
        Assert.True(TestEnv.Log.Has("set USBComp to 70C"));
        // Only the first message is checked.
        Assert.Equal(new[] { "No_Download_Rebooting" }, Notified().Take(1));
        Assert.Empty(Flashed());

        // Stops the first service and resets the log, settings, messages and module, so the second
        // round starts clean with no USBComp value set.
        Dispose();
        TestEnv.Init();
        File.Delete(Messages);
        TestEnv.Module();
        Registry("AutoSimMatched", 0, "AutoFwUpdated", 0);
        Round();
        Assert.True(TestEnv.Log.Has("No need to change USBComp."));
        Assert.Empty(Notified());
    }

    [Fact]
    public void APreferredVersionOfZeroFlashesTheOemImageOnly()
    {
        TestEnv.Module();
        Images();
        // With no value for the carrier, only the OEM image is expected to be flashed.
        Registry("ATT", null);

        Round();

        Assert.Equal(new[] { Oem }, Flashed());
    }

    [Fact]
    public void ANewerModuleIsNotDowngraded()
    {
        TestEnv.Module(null, "FirmwareCurrent = 01.07.00.00, GENERIC", "FirmwareCurrent = 01.09.00.00, ATT",
            "FirmwarePreferred = 01.07.00.00, GENERIC", "FirmwarePreferred = 01.09.00.00, ATT");
        Images();
        // Turning off the OEM upgrade leaves the downgrade rule as the only reason nothing is
        // flashed.
        Registry("OEMPriUpgrade", "0");

        Round();

        Assert.True(TestEnv.Log.Has("Current version is newer than preferred. Not allow downgrade."));
        Assert.Empty(Flashed());
    }

    [Fact]
    public void RegistryValuesThatCannotBeReadStopTheRound()
    {
        TestEnv.Module();
        Images();
        // A DWORD setting given as text cannot be read.
        Registry("DownGrade", "1");

        Start();
        for (int i = 0; i < 100 && !TestEnv.Log.Has("Cannot get registry key"); i++) Thread.Sleep(100);
        // The extra half second leaves time for any flash that might follow the message to be
        // recorded before the check.
        Thread.Sleep(500);

        Assert.True(TestEnv.Log.Has("Cannot get registry key. Stop image switch."));
        Assert.Empty(Flashed());
    }
}
