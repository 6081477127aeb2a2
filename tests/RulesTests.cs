/*
 * Exercises CommandQ's rules through the TestEnv helpers. The tests cover reading the service's
 * registry settings into typed values, classifying and comparing version strings, and refusing the
 * sentinel commands. They also check that only not-ready results are retried, and how
 * ObservableQueue behaves on failures, outside clears and throwing handlers. TestEnv.Init runs in
 * the constructor, and xunit builds a new instance for each test, so each test starts with an
 * empty shared log and the same settings. Only the registry and module files that TestEnv writes
 * persist between tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommandQ;
using Xunit;
using static CommandQ.Declaration;

public class RulesTests
{
    public RulesTests()
    {
        // Resets Declaration's log writer and settings and clears MemoryLog before every test,
        // because both are static and shared with the other test classes.
        TestEnv.Init();
    }

    [Fact]
    public void AllRegistryKeysComeWithTheTypesTheServiceReads()
    {
        // DWORD values are given as ints and the rest as strings. The asserts below expect DWORD 1
        // and 0 back as bool, GNSSAntenna as int, and SkuId's comma-separated text as a list.
        TestEnv.Registry("AutoSimMatched", 1, "AutoFwUpdated", 0, "ImgLocation", "/images", "ATT", "01.08.00.00",
            "GENERIC", "01.07.00.00", "DownGrade", 1, "USBComp", "0301", "GNSSAntenna", 2, "OEMPriUpgrade", "1",
            "SkuId", "1103,1104", "EFS_Updated", 0);

        // RegKey.none together with a carrier asks for every key at once. Because the carrier is
        // ATT, the ATT value becomes preferredVer and the GENERIC value becomes genericPrefVer.
        TaskItem item = TestEnv.Run(Cmds.GetRegKeys, new Get_Registry_Key_Input { key = RegKey.none, carrier = "ATT" });

        Assert.Equal(0, item.Result);
        var keys = (Dictionary<RegKey, object>)item.Output["Read_Registry_Key"];
        // Eleven values were written but twelve keys come back, because ptcrbPrefVer is reported
        // even with no value of its own.
        Assert.Equal(12, keys.Count);
        Assert.True((bool)keys[RegKey.autoSimMatched]);
        Assert.False((bool)keys[RegKey.autoFwUpdated]);
        Assert.Equal("/images", keys[RegKey.detectFolder]);
        Assert.Equal("01.08.00.00", keys[RegKey.preferredVer]);
        Assert.Equal("01.07.00.00", keys[RegKey.genericPrefVer]);
        // No value for this key was written, so the expected result is the string "0" rather than
        // a missing entry.
        Assert.Equal("0", keys[RegKey.ptcrbPrefVer]);
        Assert.True((bool)keys[RegKey.allowDowngrade]);
        Assert.Equal("0301", keys[RegKey.prefUsbcomp]);
        Assert.Equal(2, (int)keys[RegKey.prefGpsAnt]);
        Assert.Equal("1", keys[RegKey.allowOemPriUpgrade]);
        Assert.Equal(new List<string> { "1103", "1104" }, keys[RegKey.skuId]);
        Assert.False((bool)keys[RegKey.efsUpdated]);

        // A USB composition with the ADB bit is dropped.
        TestEnv.Registry("USBComp", "0303");
        // Asks for the single key, with no carrier given.
        item = TestEnv.Run(Cmds.GetRegKeys, new Get_Registry_Key_Input { key = RegKey.prefUsbcomp });
        // 0303 differs from the accepted 0301 only in its last digit, yet the expected value is an
        // empty string rather than the stored text.
        Assert.Equal(string.Empty, ((Dictionary<RegKey, object>)item.Output["Read_Registry_Key"])[RegKey.prefUsbcomp]);
    }

    [Fact]
    public void AMissingRegistryKeyFails()
    {
        // Deleting the whole key leaves nothing to read.
        TestEnv.NoRegistry();

        // A missing key gives FAIL, while a null input is refused as INVALID_PARAM.
        Assert.Equal((int)ResultCode.FAIL, TestEnv.Run(Cmds.GetRegKeys, new Get_Registry_Key_Input { key = RegKey.none, carrier = "ATT" }).Result);
        Assert.Equal((int)ResultCode.INVALID_PARAM, TestEnv.Run(Cmds.GetRegKeys, null).Result);
    }

    [Fact]
    public void VersionsCompareWithinTheirFormat()
    {
        Util util = new Util();
        // The format follows the shape of the string. Two dotted parts is Qcn, underscore-joined
        // three-digit groups is CarrierPriVer, and four dotted parts is BuildId. A BuildId and a
        // CarrierPriVer joined by an underscore is Fwi_CaPri, and anything else is Unknown.
        Assert.Equal(VersionFormat.Qcn, util.GetVersionFormat("1.2"));
        Assert.Equal(VersionFormat.CarrierPriVer, util.GetVersionFormat("002.001_000"));
        Assert.Equal(VersionFormat.BuildId, util.GetVersionFormat("01.08.00.00"));
        Assert.Equal(VersionFormat.Fwi_CaPri, util.GetVersionFormat("01.08.00.00_002.001_000"));
        Assert.Equal(VersionFormat.Unknown, util.GetVersionFormat("0"));

        // Results follow the comparer convention: 1 when the first version is newer, -1 when it is
        // older, 0 when they are equal.
        Assert.Equal(1, util.VersionCompare("01.08.00.01", "01.08.00.00"));
        Assert.Equal(-1, util.VersionCompare("01.07.09.99", "01.08.00.00"));
        Assert.Equal(0, util.VersionCompare("01.08.00.00", "01.08.00.00"));
        Assert.Equal(-1, util.VersionCompare("01.08.00.00_002.001_000", "01.08.00.00_002.001_001"));
        // The 010 part outranks 009 before the later 000 and 999 parts are looked at, so the
        // result is 1.
        Assert.Equal(1, util.VersionCompare("002.010_000", "002.009_999"));
        Assert.Equal(0, util.VersionCompare("1.10", "1.10"));
        // 1.9 is below 1.10, so parts compare as numbers, not as text.
        Assert.Equal(-1, util.VersionCompare("1.9", "1.10"));
        // Versions of different formats, or an Unknown one, give null instead of an order.
        Assert.Null(util.VersionCompare("01.08.00.00", "002.001_000"));
        Assert.Null(util.VersionCompare("0", "01.08.00.00"));
    }

    [Fact]
    public void TheSentinelCommandsAreRejected()
    {
        // Neither value may run; each is expected back as INVALID_COMMAND.
        Assert.Equal((int)ResultCode.INVALID_COMMAND, TestEnv.Run(Cmds.CMD_INVALID, null).Result);
        Assert.Equal((int)ResultCode.INVALID_COMMAND, TestEnv.Run(Cmds.COUNT, null).Result);
    }

    [Fact]
    public void OnlyNotReadyResultsAreRetried()
    {
        // Removes the simulated module file named by the MBN_MODULE_FILE variable that TestEnv
        // sets, so CMD_ARE_READY is expected to report not ready.
        File.Delete(System.Environment.GetEnvironmentVariable("MBN_MODULE_FILE"));

        // The logged "failed on attempt 3" shows that the third argument is the number of
        // attempts.
        TaskItem notReady = new TaskItem(Cmds.CMD_ARE_READY, null, 3, 0);
        notReady.Execute();
        Assert.Equal((int)ResultCode.APP_AT_NOT_READY, notReady.Result);
        Assert.True(TestEnv.Log.Has("failed on attempt 3"));

        TestEnv.Log.Clear();
        // A null input to CMD_SET_USBCOMP is refused on the first attempt, so no retry line is
        // logged.
        TaskItem invalid = new TaskItem(Cmds.CMD_SET_USBCOMP, null, 3, 0);
        invalid.Execute();
        Assert.Equal((int)ResultCode.INVALID_PARAM, invalid.Result);
        Assert.False(TestEnv.Log.Has("failed on attempt"));

        // A command that throws on every attempt is a failure.
        TaskItem throwing = new TaskItem(Cmds.CMD_QMI_IS_CONNECT, null, 2, 0);
        // Two attempts are allowed, so the last retry line names attempt 2.
        throwing.Execute();
        Assert.Equal((int)ResultCode.FAIL, throwing.Result);
        Assert.True(TestEnv.Log.Has("failed on attempt 2"));
    }

    [Fact]
    public async Task AFailureClearsTheQueueOnlyWhenTheItemAsksForIt()
    {
        ObservableQueue queue = new ObservableQueue();
        List<Cmds> completed = new List<Cmds>();
        // Records the order in which items finish.
        queue.TaskItemCompleted += item => completed.Add(item.Cmd);
        string folder = TestEnv.Folder("queue");
        // The worker waits until the three items are queued, as a batch queued at once.
        ManualResetEventSlim queued = new ManualResetEventSlim();
        queue.TaskItemDequeued += item => queued.Wait();

        // emptyQIfErr set to false keeps this item's INVALID_PARAM failure from emptying the
        // queue.
        queue.Enqueue(new TaskItem(Cmds.CMD_SET_USBCOMP, null, 1, 0, emptyQIfErr: false));
        // This item keeps the default for emptyQIfErr, and its failure is expected to clear the
        // queue, so the third item never runs.
        queue.Enqueue(new TaskItem(Cmds.CMD_INVALID, null, 1, 0));
        queue.Enqueue(new TaskItem(Cmds.CMD_LIST_ALL_IMAGE_FILES, folder, 1, 0));
        queued.Set();
        await queue.WaitForCompletionAsync();

        // Only the first two items completed, and the cleared item leaves AllTasksProcessed false.
        Assert.Equal(new List<Cmds> { Cmds.CMD_SET_USBCOMP, Cmds.CMD_INVALID }, completed);
        Assert.False(queue.AllTasksProcessed);

        // The queue still accepts and runs new items after clearing itself.
        queue.Enqueue(new TaskItem(Cmds.CMD_LIST_ALL_IMAGE_FILES, folder, 1, 0));
        await queue.WaitForCompletionAsync();
        Assert.True(queue.AllTasksProcessed);
        Assert.Equal(Cmds.CMD_LIST_ALL_IMAGE_FILES, completed[2]);
    }

    [Fact]
    public async Task OneWorkerRunsOnThroughAnOutsideClearAndAThrowingHandler()
    {
        ObservableQueue queue = new ObservableQueue();
        string folder = TestEnv.Folder("worker");
        // running counts items between their Dequeued and Completed events, and most keeps its
        // peak, which must stay at 1.
        int running = 0, most = 0;
        List<Cmds> completed = new List<Cmds>();
        ManualResetEventSlim started = new ManualResetEventSlim();
        ManualResetEventSlim release = new ManualResetEventSlim();
        queue.TaskItemDequeued += item =>
        {
            most = System.Math.Max(most, Interlocked.Increment(ref running));
            started.Set();
            release.Wait();
        };
        queue.TaskItemCompleted += item =>
        {
            Interlocked.Decrement(ref running);
            lock (completed) completed.Add(item.Cmd);
        };

        // A clear from outside while an item runs, then a new item: it waits for the first.
        queue.Enqueue(new TaskItem(Cmds.CMD_LIST_ALL_IMAGE_FILES, folder, 1, 0));
        // Waits until the worker sits inside the first item's Dequeued handler, so the clear
        // happens mid-run.
        started.Wait();
        queue.ClearQueue();
        queue.Enqueue(new TaskItem(Cmds.CMD_PARSE_IMAGES, new List<string>(), 1, 0));
        Task done = queue.WaitForCompletionAsync();
        // Leaves time for the second item to start early if a second worker picked it up while the
        // first is held.
        Thread.Sleep(300);
        // release stays set from here on, so later Dequeued calls no longer block.
        release.Set();
        await done;
        Assert.Equal(1, most);
        Assert.Equal(new List<Cmds> { Cmds.CMD_LIST_ALL_IMAGE_FILES, Cmds.CMD_PARSE_IMAGES }, completed);

        // A handler that throws leaves the queue working.
        queue.TaskItemCompleted += item => { if (item.Cmd == Cmds.CMD_PARSE_IMAGES) throw new System.InvalidOperationException("handler"); };
        queue.Enqueue(new TaskItem(Cmds.CMD_PARSE_IMAGES, new List<string>(), 1, 0));
        queue.Enqueue(new TaskItem(Cmds.CMD_LIST_ALL_IMAGE_FILES, folder, 1, 0));
        // The five-second bound turns a stalled worker into a failed assert rather than a hung
        // test.
        Assert.True(queue.WaitForCompletionAsync().Wait(5000));
        // Index 3 follows the two earlier completions and the item whose handler threw.
        Assert.Equal(Cmds.CMD_LIST_ALL_IMAGE_FILES, completed[3]);
    }
}
