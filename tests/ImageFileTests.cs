/*
 * Checks that the image-file commands, run through TestEnv, list and parse the firmware images
 * that TestEnv.Image writes into a folder. The listing test writes one image of each kind, one
 * image for another model and a text file. It expects only the four images of this model back,
 * each with its type and version fields. The parsing test passes a too-short file and a
 * zero-filled file around one good image and expects only the good one to be kept.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandQ;
using Xunit;
using static CommandQ.Declaration;

public class ImageFileTests
{
    public ImageFileTests()
    {
        TestEnv.Init();
    }

    [Fact]
    public void ListingParsesEachKindAndRejectsAnotherModel()
    {
        string folder = TestEnv.Folder("images");
        TestEnv.Image(folder, "fw.fwi", fwi: new[] { "01.08.00.00" });
        TestEnv.Image(folder, "att.mcf", carriers: new[] { "01.08.00.00_ATT_002.002_000" });
        TestEnv.Image(folder, "full.sop", fwi: new[] { "01.08.00.00" }, carriers: new[] { "01.08.00.00_GENERIC" });
        TestEnv.Image(folder, "oem.sop", oemVersion: "001.002_004", sku: "1103");
        TestEnv.Image(folder, "other.fwi", fwi: new[] { "01.08.00.00" }, model: "EM7590XXXX");
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not an image");

        TaskItem item = TestEnv.Run(Cmds.CMD_LIST_ALL_IMAGE_FILES, folder);

        Assert.Equal(0, item.Result);
        var images = ((List<Image_Info>)item.Output["ListImageFiles"]).ToDictionary(i => Path.GetFileName(i.full_filename));
        // The image written for model EM7590XXXX and readme.txt are both expected to be left out
        // of the listing.
        Assert.Equal(new[] { "att.mcf", "full.sop", "fw.fwi", "oem.sop" }, images.Keys.OrderBy(k => k));
        Assert.Equal(Image_Type.FWI_TYPE, images["fw.fwi"].type);
        Assert.Equal(Image_Type.MCF_TYPE, images["att.mcf"].type);
        Assert.Equal("002.002_000", images["att.mcf"].carrier_version[0].capri_version);
        Assert.Equal("ATT", images["att.mcf"].carrier_version[0].carrier_name);
        Assert.Equal(Image_Type.SOP_TYPE, images["full.sop"].type);
        Assert.Equal(string.Empty, images["full.sop"].carrier_version[0].capri_version);
        Assert.Equal(Image_Type.OEM_TYPE, images["oem.sop"].type);
        Assert.Equal("1103", images["oem.sop"].oem_version[0].sku);
        Assert.Equal("001.002_004", images["oem.sop"].oem_version[0].version);
    }

    [Fact]
    public void ParsingSkipsShortAndForeignFiles()
    {
        string folder = TestEnv.Folder("parse");
        string good = TestEnv.Image(folder, "fw.fwi", fwi: new[] { "01.08.00.00" });
        string shortFile = Path.Combine(folder, "short.fwi");
        // This file is three bytes long, and the next one is 40 zero bytes. Single() expects both
        // to be dropped whatever their place in the input list.
        File.WriteAllBytes(shortFile, new byte[] { 0x4F, 0, 0 });
        string foreign = Path.Combine(folder, "foreign.fwi");
        File.WriteAllBytes(foreign, new byte[40]);

        TaskItem item = TestEnv.Run(Cmds.CMD_PARSE_IMAGES, new List<string> { shortFile, good, foreign });

        Assert.Equal(good, ((List<Image_Info>)item.Output["ParseImageFiles"]).Single().full_filename);
    }
}
