/*
 * Calls the file helpers of the logging, modem-log and AT command tools directly. The helpers
 * cover writing and zipping collected logs, splitting a path box into folder and zip name, loading
 * a filter file, appending captured bytes, and appending AT replies to a day's file. Each instance
 * works in its own new folder under TestEnv.Root.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using LogUtil = LoggingUtility.Utility.Util;
using ModemCmd = ModemLogger.Utility.Cmd;

/// <summary>
/// The file rules the WPF tools' jobs rest on, called as their main windows call them.
/// </summary>
public class ToolTests
{
    private readonly string folder = TestEnv.Folder("tools");

    [Fact]
    public void CollectedLogsLandInTheirFoldersOfOneZip()
    {
        string a = Path.Combine(folder, "a.log");
        string b = Path.Combine(folder, "b.log");
        // The assert below shows that WriteLog replaces the file rather than appending to it.
        LogUtil.WriteLog(a, new List<string> { "first", "run" });
        LogUtil.WriteLog(a, new List<string> { "second" });
        File.WriteAllText(b, "b");
        string zipPath = Path.Combine(folder, "MyLog.zip");

        // Both calls add to the same zip, and the folder argument becomes the entry's path, with
        // backslashes turned into forward slashes.
        LogUtil.ZipFiles(new List<string> { a }, zipPath, "IPConfig");
        LogUtil.ZipFiles(new List<string> { b }, zipPath, @"WER\ReportArchive\Kernel");

        Assert.Equal(new[] { "second" }, File.ReadAllLines(a));
        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Equal(new[] { "IPConfig/a.log", "WER/ReportArchive/Kernel/b.log" }, zip.Entries.Select(e => e.FullName));
        }
    }

    [Fact]
    public void ThePathBoxSplitsIntoFolderAndZipName()
    {
        string full = Path.Combine(folder, "diag");
        var cases = new[] { "", "diag", full };
        var split = cases.Select(text => { LogUtil.SplitFilePath(text, out string f, out string n); return (f, n); }).ToArray();

        // Empty text gives two empty parts, a bare name has no folder part, and a full path splits
        // at its last separator.
        Assert.Equal(new[] { ("", ""), ("", "diag"), (folder, "diag") }, split);
        Assert.Equal(new[] { false, false, true }, split.Select(s => LogUtil.DoesPathExist(s.f)));
        // Only the extension is checked, in any case, and neither of these files exists.
        Assert.Equal(new[] { false, false, true, true }, new[] { "", "diag", "MyLog.zip", Path.Combine(folder, "A.ZIP") }.Select(LogUtil.IsZipFile));
    }

    [Fact]
    public void TheFilterFileIsSentAsItIsAndNoneIsAnEmptyFilter()
    {
        string filter = Path.Combine(folder, "Default.dmc");
        File.WriteAllBytes(filter, new byte[] { 0x73, 0x00, 0x7E });

        // The file's bytes come back unchanged, including the zero byte.
        Assert.Equal(new byte[] { 0x73, 0x00, 0x7E }, ModemCmd.LoadConfigFile(filter));
        // An empty path gives an empty array, while a missing file gives null.
        Assert.Empty(ModemCmd.LoadConfigFile(""));
        Assert.Null(ModemCmd.LoadConfigFile(Path.Combine(folder, "missing.dmc")));
    }

    [Fact]
    public void CapturedBytesAreAppended()
    {
        string log = Path.Combine(folder, "mdmlog.qmdl");
        // The offset is 1 and the count is 2, so 2 and 3 are written. The second call appends 5
        // and 6.
        ModemCmd.WriteFile(log, new byte[] { 1, 2, 3, 4 }, 1, 2);
        ModemCmd.WriteFile(log, new byte[] { 5, 6 }, 0, 2);

        Assert.Equal(new byte[] { 2, 3, 5, 6 }, File.ReadAllBytes(log));
    }

    [Fact]
    public async Task AtRepliesAreAppendedToTheDaysFile()
    {
        string day = Path.Combine(folder, "at", "MBIMAT 2026-12-13.txt");
        // The at subfolder does not exist yet. Lines are written as given with nothing added, and
        // the second call appends.
        await AT_Command.Utility.WriteFile.WriteFileAsync(day, new List<string> { "[10:00] >>\n", "ati\n" });
        await AT_Command.Utility.WriteFile.WriteFileAsync(day, new List<string> { "OK\n" });

        Assert.Equal("[10:00] >>\nati\nOK\n", File.ReadAllText(day));
    }
}
