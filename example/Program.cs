/*
 * Drives the library end to end from two arguments, a resource link and a cookie string. It
 * classifies and loads the resource, prints its details, loads its comments and draws three names.
 * It then syncs the user with the cookies and opens the browser with them. For a video only, it
 * starts the scheduler and its two polling tasks, downloads the first listed quality and blocks
 * until a final status arrives. It returns 0 only when the merge succeeded.
 */
using AcFun_Mg;
using System;
using System.Linq;
using System.Threading;

// 扮演调用方: 读取资源与评论并抽奖, 同步用户信息, 带Cookie打开浏览器, 下载视频并合并
// 用法: Example <AcFun链接> <cookie, 如 "a=1; b=2">
Resource resource;
try
{
    // A link that cannot be classified throws UrlTypeError (the tests show a /u/ link does), so
    // the program exits with 1.
    resource = Resource.CreateMediaSource(args[0]);
}
catch (UrlTypeError e)
{
    Console.WriteLine(e.Message);
    return 1;
}
if (!await resource.LoadResourceAsync(3))
{
    Console.WriteLine("can't load " + args[0]);
    return 1;
}
Console.WriteLine($"{resource.Type} ac{resource.SrcId}: {resource.Title}, created {resource.CreateTime}");
Console.WriteLine($"up: {resource.Up.Name} (id {resource.Up.Id}, {resource.Up.FanCount} fans, following {resource.Up.FollowingCount})");
Console.WriteLine($"views {resource.ViewCount}, danmaku {resource.DanmakuCount}, stows {resource.StowCount}, bananas {resource.BananaCount}, comments {resource.CommentCount}");
foreach (VideoInfo video in resource.Videos)
{
    Console.WriteLine($"quality {video.QualityLabel} ({video.QualityType}): {video.Url}");
}
await resource.LoadCommentsAsync();
Console.WriteLine($"{resource.Comments.Count} comments; lottery: {string.Join(", ", resource.DrawLottery(3))}");

// For "a=1; b=2" this gives {a: "1", b: "2"}: empty parts are dropped, each part splits at its
// first '=' only so values may hold '=', and both sides are trimmed; a repeated name makes
// ToDictionary throw.
var cookies = args[1].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
AcFun acfun = new AcFun();
acfun.SetCookies(cookies);
// Subscribed before AyncUserInfo so the sync result is printed.
acfun.AsyncUserEmitMsg += (sender, e) => Console.WriteLine($"user sync: {e.Code} {e.Message} user: {acfun.User.Name}");
await acfun.AyncUserInfo();
IEBrowser browser = new IEBrowser("IE");
browser.RunWithCookies(args[0], "www.acfun.cn", ".acfun.cn", cookies, DateTime.UtcNow.AddDays(7).ToString("R"));
// Blocks until the browser closes before any download starts.
browser.BrowserProces.WaitForExit();
if (resource.Type != MediaType.Video)
{
    return 0;
}

Settings settings = new Settings();
AcFunTaskSechdulerCenter center = new AcFunTaskSechdulerCenter();
center.Initialize(settings);
TaskSatusUpdater updater = new TaskSatusUpdater("updater", 500, center);
TaskGlobalStat globalStat = new TaskGlobalStat("globalStat", 1000, center);
globalStat.GlobalStatEventHandle += (sender, stat) => Console.WriteLine($"aria2c: {stat.NumActive} active, {stat.NumWaiting} waiting, {stat.NumStopped} stopped, {stat.DownloadSpeed} B/s");
updater.Start();
globalStat.Start();
// Only Videos[0] is fetched; the directory setting is stored as object, so it is cast here.
TaskWorker worker = center.AddWorker(args[0], resource.Videos[0].Url, (string)settings.GetSection("Aria2cDownLoadDirectory"), resource.Title);
ManualResetEvent done = new ManualResetEvent(false);
// Subscribed before worker.Start so no status event is missed; any of the four states below ends
// the wait.
center.TaskEvtEmit += (sender, w) =>
{
    Console.WriteLine($"{w.Name}: {w.TaskStatus}, {w.CompleteFileCount}/{w.TotalFilesCount} segments, {w.CompletedLength} bytes, {w.ConverteStatus}");
    if (w.ConverteStatus == ConverteStatus.Corrected || w.ConverteStatus == ConverteStatus.CorrectError
        || w.TaskStatus == Aria2cTaskStatus.Error || w.TaskStatus == Aria2cTaskStatus.Removed)
    {
        done.Set();
    }
};
worker.Start();
done.WaitOne();
Console.WriteLine($"{worker.FullName}: {worker.ConverteStatus}");
updater.Stop();
globalStat.Stop();
// The pollers are stopped first so they no longer query aria2c once it is killed.
Aria2cService.Kill();
return worker.ConverteStatus == ConverteStatus.Corrected ? 0 : 1;
