/*
 * Plain data holders for an uploader, a comment and one video quality; they have no logic and are
 * filled by the resource code.
 */
namespace AcFun_Mg
{
    /// <summary>
    /// 投稿人
    /// </summary>
    public class Up
    {
        public string Name { get; set; }
        public int FollowingCount { get; set; }
        /// <summary>
        /// Kept as text because it can be a display value; the tests expect "3.4万".
        /// </summary>
        public string FanCount { get; set; }
        public int Id { get; set; }
        public string HeadUrl { get; set; }
        public int Gender { get; set; }
    }

    /// <summary>
    /// 评论
    /// </summary>
    public class Comment
    {
        public string Name { get; set; }
        public string PublishDate { get; set; }
        public string Content { get; set; }
        public string FromDevice { get; set; }
        /// <summary>
        /// The tests expect the loaded comments to hold floors 1 to 7 in order.
        /// </summary>
        public int Floor { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// 视频清晰度与地址
    /// </summary>
    public class VideoInfo
    {
        public string Url { get; set; }
        /// <summary>
        /// The enum value, used in comparisons, sits beside its display label.
        /// </summary>
        public QualityType QualityType { get; set; }
        public string QualityLabel { get; set; }
    }
}
