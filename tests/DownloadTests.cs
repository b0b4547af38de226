/*
 * Integration and rule tests for the AcFun download scheduler, all sharing one aria2c service
 * through a single collection fixture. The fixture clears the saved aria2c session, initializes
 * one AcFunTaskSechdulerCenter, and kills the service when the collection ends. DownloadTests
 * resolve a video's playlist, add workers to that center, and drive them through start, pause,
 * resume, merge and remove, polling for each outcome with WaitFor. TaskRuleTests build TaskItem
 * and TaskWorker objects directly to check how segment states combine and how download slots are
 * divided. Because every class joins the "aria2c" collection, they never run in parallel against
 * the one service.
 */
using AcFun_Mg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Run through stubs/run: the real aria2c fetches the stand-in site's HLS segments, ffmpeg merges them.
public class Aria2cFixture : IDisposable
{
    /// <summary>
    /// Tests read the download directory, session path and RPC port from this one Settings
    /// instance.
    /// </summary>
    public Settings Settings = new Settings();
    /// <summary>
    /// A single center serves every test in the collection, so workers a test adds stay in its
    /// WorkerMap unless that test removes them.
    /// </summary>
    public AcFunTaskSechdulerCenter Center = new AcFunTaskSechdulerCenter();

    public Aria2cFixture()
    {
        // a run that failed may have left downloads in the session, which aria2c would restore
        File.Delete((string)Settings.GetSection("Aria2cSessionPath"));
        // Initialize runs after the delete, so the service starts from an empty session.
        Center.Initialize(Settings);
    }

    public void Dispose()
    {
        // Asserting on Kill makes a failure to stop the service fail the collection's teardown.
        Assert.True(Aria2cService.Kill());
    }
}

/// <summary>
/// Classes tagged "aria2c" get the same fixture instance and run one after another.
/// </summary>
[CollectionDefinition("aria2c")]
public class Aria2cCollection : ICollectionFixture<Aria2cFixture> { }

[Collection("aria2c")]
public class DownloadTests
{
    readonly Aria2cFixture fixture;
    readonly string directory;

    public DownloadTests(Aria2cFixture fixture)
    {
        this.fixture = fixture;
        directory = (string)fixture.Settings.GetSection("Aria2cDownLoadDirectory");
    }

    /// <summary>
    /// The argument 3 is passed to LoadResourceAsync unchanged; index 0 or 1 picks an entry of
    /// Videos, whose Url is a playlist ending in ".m3u8".
    /// </summary>
    static async Task<string> Playlist(int quality)
    {
        Resource video = Resource.CreateMediaSource("https://www.acfun.cn/v/ac1001");
        await video.LoadResourceAsync(3);
        return video.Videos[quality].Url;
    }

    /// <summary>
    /// Polls every 100 ms. The deadline is checked only after done() returns false, so a condition
    /// that turns true on the last poll still passes. With the default of 30 seconds that is
    /// roughly 300 polls.
    /// </summary>
    static bool WaitFor(Func<bool> done, int seconds = 30)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
        {
            if (DateTime.Now > end) return false;
        }
        return true;
    }

    /// <summary>
    /// Asks about a single gid and returns the status from the one entry that comes back.
    /// </summary>
    static Aria2cTaskStatus StatusOf(string gid) => Aria2cService.TellStatus(new[] { gid })[0].Status;

    /// <summary>
    /// "1K" slows transfers enough to observe Active and Paused states before downloads finish. "0"
    /// lifts the limit, and each test resets it in finally so later tests are not throttled.
    /// </summary>
    static void LimitSpeed(string limit) =>
        Assert.True(Aria2cService.Aria2cChangeGlobalOption(new Dictionary<string, string> { { "max-overall-download-limit", limit } }));

    [Fact]
    public async Task DownloadsAndMergesAVideo()
    {
        // A playlist URL altered with an extra "x" must make AddWorker return null instead of a
        // worker.
        Assert.Null(fixture.Center.AddWorker("https://www.acfun.cn/v/ac1001", (await Playlist(0)).Replace(".m3u8", "x.m3u8"), directory, "none"));
        TaskWorker worker = fixture.Center.AddWorker("https://www.acfun.cn/v/ac1001", await Playlist(0), directory, "merged");
        // The playlist used here is expected to list exactly three segments.
        Assert.Equal(3, worker.TotalFilesCount);
        List<Aria2cTaskGlobalStat> stats = new List<Aria2cTaskGlobalStat>();
        // Both pollers tick every 200 ms against the shared center and must be stopped before the
        // stats are checked.
        TaskGlobalStat globalStat = new TaskGlobalStat("stat", 200, fixture.Center);
        TaskSatusUpdater updater = new TaskSatusUpdater("updater", 200, fixture.Center);
        globalStat.GlobalStatEventHandle += (sender, stat) => stats.Add(stat);
        // the worker tells of the merge only after it has deleted the segments
        bool merged = false;
        // The |= keeps the flag set if a later event reports another conversion status.
        fixture.Center.TaskEvtEmit += (sender, w) => merged |= w.ConverteStatus == ConverteStatus.Corrected;
        globalStat.Start();
        updater.Start();
        worker.Start();
        Assert.True(WaitFor(() => merged, 60));
        globalStat.Stop();
        updater.Stop();
        Assert.True(stats.Count > 0 && stats.All(s => s != null));
        // A tuple comparison checks the final status and the completed-file count in one
        // assertion.
        Assert.Equal((Aria2cTaskStatus.Complete, 3), (worker.TaskStatus, worker.CompleteFileCount));
        Assert.True(worker.CompletedLength > 0 && worker.CompletedLength == worker.FileBody.TotalLength);
        Assert.True(new FileInfo(worker.FullName).Length > 0);
        // After merging, no segment files for this video may remain in the temp folder.
        Assert.Empty(Directory.GetFiles(worker.ACTempForlder, "ac1001_720p*"));
        Assert.Equal(0, fixture.Center.ActivesTask());
        // Remove(true) must also delete the merged output, as the next line checks.
        await worker.Remove(true);
        Assert.False(File.Exists(worker.FullName));
    }

    [Fact]
    public async Task PausesResumesAndRemovesAWorker()
    {
        LimitSpeed("1K");
        try
        {
            TaskWorker worker = fixture.Center.AddWorker("https://www.acfun.cn/v/ac1001", await Playlist(1), directory, "removed");
            // The worker is paused before Start, so Start must hand no segment to aria2c; every
            // Gid stays null.
            Assert.True(worker.Pause());
            worker.Start();
            // The wait gives Start time to act in case it ignored the pause.
            Thread.Sleep(1500);
            Assert.True(worker.IsPauseing);
            Assert.All(worker.FileBody.SubFiles.Values, item => Assert.Null(item.Gid));
            Assert.True(worker.Unpause());
            // The speed limit keeps the segments Active instead of letting them reach Complete.
            Assert.True(WaitFor(() => worker.FileBody.SubFiles.Values.All(item => item.TaskStatus == Aria2cTaskStatus.Active)));
            Assert.Equal(1, fixture.Center.ActivesTask());
            // The gids are captured before Remove so their aria2c status can still be queried
            // afterwards.
            string[] gids = worker.FileBody.SubFiles.Values.Select(item => item.Gid).ToArray();
            await worker.Remove();
            Assert.True(WaitFor(() => gids.All(gid => StatusOf(gid) == Aria2cTaskStatus.Removed)));
            Assert.Empty(Directory.GetFiles(worker.ACTempForlder, "ac1001_360p*"));
            // RemoveWorker must return true and drop the id from WorkerMap.
            Assert.True(fixture.Center.RemoveWorker(worker.Id));
            Assert.False(fixture.Center.WorkerMap.ContainsKey(worker.Id));
        }
        finally
        {
            LimitSpeed("0");
        }
    }

    [Fact]
    public async Task DrivesTheService()
    {
        Assert.True(Aria2cService.IsRunning());
        // the service answers this machine alone, and no page of another origin
        var options = new JsonRpc($"http://localhost:{fixture.Settings.GetSection("Aria2cPort")}/jsonrpc").Call("aria2.getGlobalOption", "")["result"];
        // aria2c reports these options as the strings "false", not as booleans.
        Assert.Equal(("false", "false"), ((string)options["rpc-listen-all"], (string)options["rpc-allow-origin-all"]));
        LimitSpeed("1K");
        try
        {
            // Replacing ".m3u8" with ".1.ts" points at a single segment. The download goes to a
            // fresh temp directory, away from the worker downloads.
            string gid = Aria2cService.AddUri("service", new[] { (await Playlist(1)).Replace(".m3u8", ".1.ts") },
                new Dictionary<string, string> { { "dir", Directory.CreateTempSubdirectory().FullName } });
            Assert.True(WaitFor(() => StatusOf(gid) == Aria2cTaskStatus.Active));
            Assert.True(Aria2cService.Pause(gid));
            Assert.True(WaitFor(() => StatusOf(gid) == Aria2cTaskStatus.Paused));
            // The paused download counts among the service's waiting downloads.
            Assert.True(Aria2cService.GetGlobalStat().NumWaiting >= 1);
            Assert.True(Aria2cService.UnPause(gid));
            Assert.True(WaitFor(() => StatusOf(gid) == Aria2cTaskStatus.Active));
            Assert.True(Aria2cService.ForcePauseAll());
            Assert.True(WaitFor(() => StatusOf(gid) == Aria2cTaskStatus.Paused));
            Assert.True(Aria2cService.UnPauseAll());
            Assert.True(WaitFor(() => StatusOf(gid) == Aria2cTaskStatus.Active));
            Assert.True(Aria2cService.Remove(gid));
            Assert.True(WaitFor(() => StatusOf(gid) == Aria2cTaskStatus.Removed));
            // PauseAll still succeeds with nothing active, while ForceRemove of an already removed
            // gid must fail.
            Assert.True(Aria2cService.PauseAll());
            Assert.False(Aria2cService.ForceRemove(gid));
        }
        finally
        {
            LimitSpeed("0");
        }
    }
}

[Collection("aria2c")]
public class TaskRuleTests
{
    /// <summary>
    /// Builds one segment per status, with index i and a CompletedLength of 100. Index 1 gets -1
    /// instead, and the expected sum of 200 for (Complete, Error, Complete) means that -1 must not
    /// reduce the total.
    /// </summary>
    static TaskItem Item(params Aria2cTaskStatus[] statuses)
    {
        TaskItem item = new TaskItem("v", "https://www.acfun.cn/v/ac1001");
        for (int i = 0; i < statuses.Length; i++)
        {
            TaskSubItem sub = new TaskSubItem("v." + i, "http://127.0.0.1/v." + i + ".ts", i, statuses[i]) { CompletedLength = i == 1 ? -1 : 100 };
            item.SubFiles.Add(sub.Id, sub);
        }
        return item;
    }

    [Fact]
    public void TaskItemAggregatesItsSegments()
    {
        // Together these assertions set a precedence: Active over Paused over Error over Waitting
        // over Complete. All Removed gives Removed, StandBy alone stays StandBy, and Complete
        // mixed with StandBy counts as Active.
        Assert.Equal(Aria2cTaskStatus.Active, Item(Aria2cTaskStatus.Error, Aria2cTaskStatus.Paused, Aria2cTaskStatus.Active).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.Paused, Item(Aria2cTaskStatus.Error, Aria2cTaskStatus.Paused).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.Error, Item(Aria2cTaskStatus.Waitting, Aria2cTaskStatus.Error).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.Waitting, Item(Aria2cTaskStatus.Complete, Aria2cTaskStatus.Waitting).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.Complete, Item(Aria2cTaskStatus.Complete, Aria2cTaskStatus.Complete).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.Removed, Item(Aria2cTaskStatus.Removed, Aria2cTaskStatus.Removed).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.StandBy, Item(Aria2cTaskStatus.StandBy).TaskStatus);
        Assert.Equal(Aria2cTaskStatus.Active, Item(Aria2cTaskStatus.Complete, Aria2cTaskStatus.StandBy).TaskStatus);
        TaskItem item = Item(Aria2cTaskStatus.Complete, Aria2cTaskStatus.Error, Aria2cTaskStatus.Complete);
        // Two Complete segments at 100 each give 200, two completed files and one error code.
        Assert.Equal((200, 2, 1), (item.CompletedLength, item.CompleteFileCount, item.ErrorCode.Count));
    }

    [Fact]
    public void DivideSharesTheSlotsAmongUnfinishedWorkers()
    {
        // A center separate from the fixture's, so the workers added here do not touch the shared
        // one.
        AcFunTaskSechdulerCenter center = new AcFunTaskSechdulerCenter();
        center.Initialize(new Settings());
        TaskWorker Add(Aria2cTaskStatus status)
        {
            // Random ids keep the WorkerMap keys unique.
            TaskWorker worker = new TaskWorker("w", Guid.NewGuid().ToString("N"), Path.GetTempPath(), center, Item(status));
            center.WorkerMap.TryAdd(worker.Id, worker);
            return worker;
        }
        TaskWorker done = Add(Aria2cTaskStatus.Complete);
        // A preset allocation on a finished worker shows that the divider resets it to 0.
        done.AllocatedTask = 3;
        List<TaskWorker> workers = new List<TaskWorker> { Add(Aria2cTaskStatus.StandBy), Add(Aria2cTaskStatus.Active), Add(Aria2cTaskStatus.Paused) };
        center.Divider.DispatcherTask();
        Assert.Equal(0, done.AllocatedTask);
        // The three unfinished workers split exactly MaxConcurrentDownloads slots, each getting at
        // least one.
        Assert.Equal(center.MaxConcurrentDownloads, workers.Sum(w => w.AllocatedTask));
        Assert.All(workers, w => Assert.True(w.AllocatedTask >= 1));
        // This leaves more unfinished workers than slots, and each is then expected to get exactly
        // 1. For example, with 5 slots the eight workers each hold one.
        for (int i = 0; i < center.MaxConcurrentDownloads; i++) workers.Add(Add(Aria2cTaskStatus.StandBy));
        center.Divider.DispatcherTask();
        Assert.All(workers, w => Assert.Equal(1, w.AllocatedTask));
    }
}
