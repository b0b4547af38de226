/*
 * Exercises link classification, loading of a video and an article, paging through comments, the
 * lottery with and without repeats, and cookie handling and user sync on AcFun, all against the
 * fixed pages and data that these runs provide.
 */
using AcFun_Mg;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// Run through stubs/run: the pages, comments and user info come from the stand-in of the site.
public class ResourceTests
{
    const string VideoUrl = "https://www.acfun.cn/v/ac1001";

    [Fact]
    public void CreateMediaSourceClassifiesTheLink()
    {
        Assert.IsType<VideoResource>(Resource.CreateMediaSource(VideoUrl));
        Assert.IsType<ArticleResource>(Resource.CreateMediaSource("https://www.acfun.cn/a/ac2001"));
        // A user page is neither a video nor an article, so it is rejected.
        Assert.Throws<UrlTypeError>(() => Resource.CreateMediaSource("https://www.acfun.cn/u/9527"));
    }

    [Fact]
    public async Task LoadsAVideoWithItsQualities()
    {
        Resource video = Resource.CreateMediaSource(VideoUrl);
        Assert.True(await video.LoadResourceAsync(3));
        // SrcId is the number from "ac1001".
        Assert.Equal(("测试视频", 1001, "2026-12-01 20:00:00"), (video.Title, video.SrcId, video.CreateTime));
        Assert.Equal((1024, 88, 16, 32, 7), (video.ViewCount, video.DanmakuCount, video.StowCount, video.BananaCount, video.CommentCount));
        Assert.Equal(("测试UP主", 9527, "3.4万", "https://www.acfun.cn/head/9527.jpg"), (video.Up.Name, video.Up.Id, video.Up.FanCount, video.Up.HeadUrl));
        // Qualities are listed in this order, so Videos[0] is the 720P one.
        Assert.Equal(new[] { QualityType._720P, QualityType._360P }, video.Videos.Select(v => v.QualityType));
        Assert.EndsWith("/hls/ac1001_720p.m3u8", video.Videos[0].Url);
    }

    [Fact]
    public async Task LoadsAnArticle()
    {
        Resource article = Resource.CreateMediaSource("https://www.acfun.cn/a/ac2001");
        Assert.True(await article.LoadResourceAsync(3));
        Assert.Equal(("测试文章", 2001, 256, 2), (article.Title, article.SrcId, article.ViewCount, article.CommentCount));
        Assert.Empty(article.Videos);
        // Loading an article that is not found returns false instead of throwing.
        Assert.False(await Resource.CreateMediaSource("https://www.acfun.cn/a/ac404").LoadResourceAsync(3));
    }

    [Fact]
    public async Task LoadsEveryPageOfComments()
    {
        Resource video = Resource.CreateMediaSource(VideoUrl);
        await video.LoadResourceAsync(3);
        Assert.True(await video.LoadCommentsAsync());
        // Seven comments over several pages come back in floor order, matching CommentCount.
        Assert.Equal(Enumerable.Range(1, 7), video.Comments.Select(c => c.Floor));
        Assert.Equal("戊", video.Comments[6].Name);
    }

    [Fact]
    public async Task DrawsTheLottery()
    {
        Resource video = Resource.CreateMediaSource(VideoUrl);
        await video.LoadResourceAsync(3);
        await video.LoadCommentsAsync();
        string[] names = { "甲", "乙", "丙", "丁", "戊" };
        // Seven comments have only five distinct names, so asking for 10 without repeats yields
        // each name once; order is ignored by sorting both sides.
        Assert.Equal(names.OrderBy(n => n), video.DrawLottery(10).OrderBy(n => n));
        // With repeats allowed, the exact count asked for comes back, each entry being a
        // commenter's name.
        IList<string> repeated = video.DrawLottery(20, true);
        Assert.Equal(20, repeated.Count);
        Assert.All(repeated, name => Assert.Contains(name, names));
    }

    [Fact]
    public void KeepsTheCookies()
    {
        AcFun acfun = new AcFun();
        acfun.SetCookies(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } });
        // Null leaves the earlier cookies as they were; each pair is written as name=value
        // followed by ';' with no space.
        acfun.SetCookies(null);
        Assert.Equal("a=1;b=2;", acfun.GetCookies());
        Assert.True(acfun.Alive);
        acfun.Reset();
        // Reset empties the cookies and clears Alive.
        Assert.Equal(("", false), (acfun.GetCookies(), acfun.Alive));
    }

    [Fact]
    public async Task SyncsTheUserInfoWithItsCookies()
    {
        AcFun acfun = new AcFun();
        List<EnumStateCode> codes = new List<EnumStateCode>();
        acfun.AsyncUserEmitMsg += (sender, e) => codes.Add(e.Code);
        // Without cookies the sync fails, and with the auth cookies it succeeds and fills User;
        // each call raises exactly one event.
        await acfun.AyncUserInfo();
        acfun.SetCookies(new Dictionary<string, string> { { "auth_key", "10086" }, { "acPasstoken", "stub-passtoken" } });
        await acfun.AyncUserInfo();
        Assert.Equal(new[] { EnumStateCode.AysncInfoFailed, EnumStateCode.AsyncInfoSuccess }, codes);
        Assert.Equal("抽奖姬", acfun.User.Name);
    }
}
