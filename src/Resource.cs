/*
 * Loads an AcFun video or article page and exposes its metadata, uploader, video streams and
 * comments. CreateMediaSource picks the subclass from the URL, and each concrete subclass supplies
 * the flag marker and the media type. LoadResourceAsync fetches the page, cuts out the JSON object
 * that follows the flag, and fills the fields, including srcId. LoadCommentsAsync then uses srcId
 * to request comment pages into the comments list. DrawLottery draws commenter names from that
 * list, so it depends on comments having been loaded first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AcFun_Mg
{
    public abstract class Resource
    {
        /// <summary>
        /// Read from dougaId for videos or articleId for articles, and stays 0 until
        /// LoadResourceAsync succeeds; comment requests send it as sourceId.
        /// </summary>
        protected int srcId;
        protected string title;
        protected Up up;
        protected int bananaCount = 0;
        protected int stowCount = 0;
        protected int viewCount = 0;
        protected int danmakuCount = 0;
        protected string createTime;
        protected List<Comment> comments;
        protected int commentCount;
        protected string url;
        public int SrcId { get => srcId; }
        public string Title { get => title; }
        public Up Up { get => up; }
        public int BananaCount { get => bananaCount; }
        public int StowCount { get => stowCount; }
        public int ViewCount { get => viewCount; }
        public int DanmakuCount { get => danmakuCount; }
        public string CreateTime { get => createTime; }
        public List<Comment> Comments { get => comments;}
        public int CommentCount { get => commentCount; }
        public string Url { get => url;  }
        protected abstract string flag {get;}
        public abstract MediaType Type { get; }
        /// <summary>
        /// LoadResourceAsync appends entries here for videos without clearing, so each successful
        /// call adds another full set.
        /// </summary>
        public IList<VideoInfo> Videos { get; private set; }

        public Resource(string _url) {
            url = _url;
            Videos = new List<VideoInfo>();
        }
        /// <summary>
        /// The offset skips extra characters between the end of the flag and the start of the JSON.
        /// Returns false when the flag is absent or found only at index 0, or when no "};" follows
        /// the JSON start.
        /// </summary>
        public virtual async Task<bool> LoadResourceAsync(int offset=0)
        {
            string result = await Utils.GetAsync(this.url);
            int flagPos = result.IndexOf(flag);
            if (flagPos > 0)
            {
                int endPos = result.IndexOf("};", flagPos);
                // Example: a flag at index 100 with length 10 and offset 3 gives startPos 113. The
                // substring then runs through the closing brace of the next "};", leaving out the
                // semicolon.
                int startPos = flagPos + offset + flag.Length;
                if (endPos - startPos < 0) {
                    return false;
                }
                string content = result.Substring(startPos, endPos - startPos + 1);
                if (content != string.Empty)
                {
                    JObject _result = JObject.Parse(content.Trim());

                    JObject user = _result.GetValue("user").Value<JObject>();

                    // The avatar URL keeps only the part before its first "?", which drops any
                    // query string. FanCount is read as a string, while FollowingCount is read as
                    // an integer.
                    up = new Up
                    {
                        Name = user["name"].Value<string>(),
                        FollowingCount = user["followingCount"].Value<int>(),
                        FanCount = user["fanCount"].Value<string>(),
                        Id = user["id"].Value<int>(),
                        HeadUrl = user["headUrl"].Value<string>().Split("?".ToCharArray())[0],
                        Gender = user["gender"].Value<int>()
                    };
                    createTime = _result["createTime"].Value<string>();
                    title = _result["title"].Value<string>();
                    danmakuCount = _result["danmakuCount"].Value<int>();
                    viewCount = _result["viewCount"].Value<int>();
                    stowCount = _result["stowCount"].Value<int>();
                    bananaCount = _result["bananaCount"].Value<int>();
                    commentCount = _result["commentCount"].Value<int>();
                    // Any Type other than Video reads articleId.
                    srcId = Type == MediaType.Video ? _result["dougaId"].Value<int>() : _result["articleId"].Value<int>();
                    #region 加载视频
                    if (this.Type == MediaType.Video)
                    {
                        // ksPlayJson holds a JSON string, so it is parsed a second time. Only the
                        // representation entries of the first adaptationSet become VideoInfo
                        // items.
                        JObject playJson = JObject.Parse(_result["currentVideoInfo"]["ksPlayJson"].ToString());
                        JArray videos = playJson["adaptationSet"][0]["representation"].Value<JArray>();
                        foreach (JObject item in videos.Children())
                        {
                            string qualityLabel = item.GetValue("qualityLabel").Value<string>();
                            string qualityType = item.GetValue("qualityType").Value<string>();
                            string url = item.GetValue("url").Value<string>();
                            // qualityType is mapped by exact string match. Both "360p" and any
                            // unrecognised value map to _360P, while the label is kept as given.
                            Videos.Add(new VideoInfo
                            {
                                Url = url,
                                QualityType = qualityType == "2160p" ? QualityType._2160P : (
                                qualityType == "1080p60" ? QualityType._1080P60 : (
                                qualityType == "720p60" ? QualityType._720P60 : (
                                qualityType == "1080p+" ? QualityType._1080PPlus : (
                                qualityType == "1080p" ? QualityType._1080P : (
                                qualityType == "720p" ? QualityType._720P : (
                                qualityType == "540p" ? QualityType._540P : (
                                qualityType == "360p" ? QualityType._360P : QualityType._360P))))))),
                                QualityLabel = qualityLabel
                            });
                        }
                    }
                    #endregion
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Requests one page of root comments, tagged with a millisecond timestamp taken from the
        /// local clock. Each comment on the page is appended to comments, and then the next page is
        /// awaited recursively. Returns false when this page's response is empty; the result of a
        /// later page does not change the true returned here.
        /// </summary>
        public virtual async Task<bool> LoadCommentsAsync(int pageNum=1) {
            string timeStamp =
                Convert.ToInt64((DateTime.Now - DateTime.UnixEpoch).TotalMilliseconds).ToString();
            string url = $"https://www.acfun.cn/rest/pc-direct/comment/list?sourceId={srcId}&sourceType=3&page={pageNum}&pivotCommentId=&newPivotCommentId=&t={timeStamp}&supportZtEmot=true";
            string result = await Utils.GetAsync(url, new Dictionary<string, string>() { { "Host", "www.acfun.cn" } });
            if (result == "")
            {
                return false;
            }
            JToken _result = JObject.Parse(result);
            foreach (JToken item in JArray.Parse(_result["rootComments"].ToString()))
            {
                comments.Add(new Comment()
                {
                    Name = item["userName"].Value<string>(),
                    PublishDate = item["postDate"].Value<string>(),
                    Content = item["content"].Value<string>(),
                    FromDevice = item["deviceModel"].Value<string>(),
                    Floor = item["floor"].Value<int>(),
                    Id = item["userId"].Value<string>()
                });
            }
            pageNum++;
            // The page count is read from the totalPage field; paging stops once pageNum exceeds
            // it, so page 1 of 3 fetches pages 2 and 3.
            if (pageNum <= _result["totalPage"].Value<int>())
            {
                await LoadCommentsAsync(pageNum);
            }
            return true;
        }
        /// <summary>
        /// Picks comments uniformly by index, so a commenter with more comments is more likely to
        /// win. Without repeat, num is capped at the number of distinct names, and a name that was
        /// already drawn is skipped without counting. Example: 5 comments by 3 people with num 4
        /// gives num 3. With repeat, a name drawn again is added again.
        /// </summary>
        public IList<string> DrawLottery(int num, bool repeat=false) {
            List<string> winners = new List<string>();
            Random random = new Random();
            if (!repeat && num > 0)
            {
                num = Math.Min(num, comments.Select(c => c.Name).Distinct().Count());
            }
            while (num > 0) {
                int pos = random.Next(0, comments.Count);
                string name = comments[pos].Name;
                if (winners.Contains(name))
                {
                    if (repeat)
                    {
                        winners.Add(name);
                    }
                    else {
                        continue;
                    }
                }
                else { winners.Add(name); }
                num--;
            }
            return winners;
        }
        public static Resource CreateMediaSource(string url)
        {
            // The pattern can match anywhere in the string. Group 2 captures "a" or "v", so
            // "/v/ac123" yields a VideoResource and "/a/ac123" yields an ArticleResource.
            string pattern = @"(https|http)+:\/\/www\.acfun\.cn\/(a|v)\/ac\d+";
            Regex regex = new Regex(pattern);
            Match match = regex.Match(url);
            if (match.Success)
            {
                if (match.Groups[2].Value == "v")
                {
                    return new VideoResource(url);
                }
                else
                {
                    
                    return new ArticleResource(url);
                }
            }
            else {
                // URLs that don't match the pattern raise UrlTypeError instead of returning null.
                throw new UrlTypeError("不是正确的AcFun资源"); 
            }
        }
    }
}
