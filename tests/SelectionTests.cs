/*
 * Checks how CommandQ chooses images to flash. Files written by TestEnv.Image are listed with
 * CMD_LIST_ALL_IMAGE_FILES, and that list is passed to the OEM selection command or the carrier
 * and firmware selection command, together with registry settings and module state. Each helper
 * lists the folder again on every call. A test therefore controls the candidates only through the
 * files it writes and the registry values it sets just before each run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandQ;
using MbnApi;
using Xunit;
using static CommandQ.Declaration;

public class SelectionTests
{
    public SelectionTests()
    {
        TestEnv.Init();
    }

    private static List<Image_Info> Images(string folder)
    {
        // The listing is read back from Output under ListImageFiles.
        return (List<Image_Info>)TestEnv.Run(Cmds.CMD_LIST_ALL_IMAGE_FILES, folder).Output["ListImageFiles"];
    }

    private static TaskItem ProperOem(string folder, string current)
    {
        // The module's SKU is fixed at 1103, the SKU TestEnv.Image writes by default.
        return TestEnv.Run(Cmds.CMD_GET_PROPER_OEM_FILE, new Get_Proper_Oem_input
        {
            currentOemPriVer = current, currentSku = "1103", allImageFiles = Images(folder)
        });
    }

    [Fact]
    public void OemUpgradePicksTheNewestForTheSkuOrThePinnedVersion()
    {
        string folder = TestEnv.Folder("oem");
        TestEnv.Image(folder, "a.sop", oemVersion: "001.002_004");
        string newest = TestEnv.Image(folder, "b.sop", oemVersion: "001.003_001");
        string pinned = TestEnv.Image(folder, "c.sop", oemVersion: "001.002_001");
        // This image has the highest version but another SKU, so it must never be chosen.
        TestEnv.Image(folder, "d.sop", oemVersion: "009.000_000", sku: "9999");

        // With OEMPriUpgrade set to "1" the newest version is wanted: current 001.002_003 is below
        // 001.003_001.
        TestEnv.Registry("AutoFwUpdated", 1, "OEMPriUpgrade", "1");
        TaskItem item = ProperOem(folder, "001.002_003");
        Assert.Equal(newest, item.Output["Proper_Oem_File"]);
        Assert.Equal(MatchedFound.OEM_Found, item.Output["Match_Found"]);

        // A pinned older version is taken only when downgrade is allowed.
        TestEnv.Registry("AutoFwUpdated", 1, "OEMPriUpgrade", "001.002_001");
        // 001.002_001 is older than the current 001.002_003, so without DownGrade nothing is
        // picked and the result is an empty string.
        Assert.Equal(string.Empty, ProperOem(folder, "001.002_003").Output["Proper_Oem_File"]);
        TestEnv.Registry("AutoFwUpdated", 1, "OEMPriUpgrade", "001.002_001", "DownGrade", 1);
        Assert.Equal(pinned, ProperOem(folder, "001.002_003").Output["Proper_Oem_File"]);

        // "0" or auto firmware update off turns the OEM upgrade off.
        TestEnv.Registry("AutoFwUpdated", 1, "OEMPriUpgrade", "0");
        Assert.Equal(string.Empty, ProperOem(folder, "001.002_003").Output["Proper_Oem_File"]);
        TestEnv.Registry("AutoFwUpdated", 0, "OEMPriUpgrade", "1");
        // With auto firmware update off, the match flag is No_Found, not only an empty file.
        Assert.Equal(MatchedFound.No_Found, ProperOem(folder, "001.002_003").Output["Match_Found"]);
    }

    private static TaskItem ProperCaFw(string folder, List<Carrier_Pri_Version> pris, List<Fw_Slot_Info> slots, string moduleCarrier = "ATT")
    {
        return TestEnv.Run(Cmds.CMD_GET_PROPER_CA_FW_FILES, new Get_Proper_CaFw_Input
        {
            readyState = MBN_READY_STATE.MBN_READY_STATE_INITIALIZED,
            modelName = "EM8695",
            currentVer = "01.07.00.00",
            currentCarrier = "ATT",
            currentCarrierInModule = moduleCarrier,
            currentCapriVerInModule = "002.001_000",
            fwInfos = slots,
            priInfos = pris,
            allFiles = Images(folder),
        });
    }

    /// <summary>
    /// A single active slot holding the running firmware, so the module has nothing newer to offer.
    /// </summary>
    private static readonly List<Fw_Slot_Info> OldSlot = new List<Fw_Slot_Info> { new Fw_Slot_Info { slot = 1, status = "GOOD", version = "01.07.00.00", actived = true } };

    [Fact]
    public void CarrierAndFirmwareComeFromTheNewestCompleteSet()
    {
        string folder = TestEnv.Folder("cafw");
        // Each carrier entry joins the firmware version, carrier name and capri version with
        // underscores.
        string mcf = TestEnv.Image(folder, "att.mcf", carriers: new[] { "01.08.00.00_ATT_002.002_000" });
        string fwi = TestEnv.Image(folder, "fw.fwi", fwi: new[] { "01.08.00.00" });
        // Newer, but for another carrier, so the preference for the current carrier must pass it
        // over.
        TestEnv.Image(folder, "vzw.mcf", carriers: new[] { "01.09.00.00_VERIZON_002.003_000" });
        var pris = new List<Carrier_Pri_Version>();

        // The carrier's preferred version picks the ATT set: the MCF plus the FWI it needs.
        TestEnv.Registry("AutoSimMatched", 1, "ATT", "01.08.00.00");
        TaskItem item = ProperCaFw(folder, pris, OldSlot);
        // The expected order is the carrier image first, then the firmware image it needs.
        Assert.Equal(new[] { mcf, fwi }, (List<string>)item.Output["Proper_CaFw_File"]);
        Assert.Equal(MatchedFound.MCF_Found | MatchedFound.FWI_Found, item.Output["Match_Found"]);

        // The module's own PRI and firmware slot make a set of markers, without host files.
        pris.Add(new Carrier_Pri_Version { carrier_name = "ATT", version = "01.09.00.00", capri_version = "002.003_000" });
        // Adds a second, inactive slot that already holds 01.09.00.00.
        var slots = OldSlot.Concat(new[] { new Fw_Slot_Info { slot = 2, status = "GOOD", version = "01.09.00.00" } }).ToList();
        TestEnv.Registry("AutoSimMatched", 1, "ATT", "01.09.00.00");
        item = ProperCaFw(folder, pris, slots);
        // Markers built from the carrier and firmware version stand in the list where file paths
        // would go, because these parts are already in the module.
        Assert.Equal(new[] { "PRI_ATT_InModule", "FW_01.09.00.00_InModule" }, (List<string>)item.Output["Proper_CaFw_File"]);
        Assert.Equal(MatchedFound.PRI_Found | MatchedFound.FW_Slot_Found, item.Output["Match_Found"]);

        // A preferred version that the module already runs needs nothing.
        TestEnv.Registry("AutoSimMatched", 1, "ATT", "01.07.00.00");
        // This PRI matches both the running firmware and the module's capri version.
        pris.Add(new Carrier_Pri_Version { carrier_name = "ATT", version = "01.07.00.00", capri_version = "002.001_000" });
        item = ProperCaFw(folder, pris, slots);
        Assert.Empty((List<string>)item.Output["Proper_CaFw_File"]);
    }

    [Fact]
    public void ACarrierWithoutItsFirmwareGivesNoSet()
    {
        string folder = TestEnv.Folder("nofw");
        TestEnv.Image(folder, "att.mcf", carriers: new[] { "01.08.00.00_ATT_002.002_000" });
        TestEnv.Registry("AutoSimMatched", 1, "ATT", "01.08.00.00");

        TaskItem item = ProperCaFw(folder, new List<Carrier_Pri_Version>(), OldSlot);

        Assert.Empty((List<string>)item.Output["Proper_CaFw_File"]);
        Assert.Equal(MatchedFound.No_Found, item.Output["Match_Found"]);
    }

    [Fact]
    public void ACarrierImageWithoutACapriVersionIsStillACandidate()
    {
        string folder = TestEnv.Folder("nocapri");
        // This entry has no capri part after the carrier name.
        string mcf = TestEnv.Image(folder, "att.mcf", carriers: new[] { "01.08.00.00_ATT" });
        string fwi = TestEnv.Image(folder, "fw.fwi", fwi: new[] { "01.08.00.00" });
        // An older 01.06 set in one file must lose to the 01.08 pair.
        TestEnv.Image(folder, "att.sop", fwi: new[] { "01.06.00.00" }, carriers: new[] { "01.06.00.00_ATT" });
        TestEnv.Registry("AutoSimMatched", 1, "ATT", "01.08.00.00");

        TaskItem item = ProperCaFw(folder, new List<Carrier_Pri_Version>(), OldSlot);

        Assert.Equal(0, item.Result);
        Assert.Equal(new[] { mcf, fwi }, (List<string>)item.Output["Proper_CaFw_File"]);
    }
}
