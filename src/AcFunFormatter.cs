/*
 * Defines the two concrete Resource kinds, one for videos and one for articles. Each supplies its
 * own flag string and media type to the base class, and each starts with an empty list of
 * comments.
 */
using System;
using System.Collections.Generic;

namespace AcFun_Mg
{
    /// <summary>
    /// 视频资源
    /// </summary>
    public class VideoResource : Resource
    {
        /// <summary>
        /// This string is returned to the base Resource as the marker for this kind; the article
        /// kind returns a different one.
        /// </summary>
        protected override string flag
        {
            get
            {
                return "videoInfo";
            }
        }

        public override MediaType Type
        {
            get { return MediaType.Video; }
        }

        public VideoResource(string url):base(url)
        {
            // Assigned after the base constructor has run, so every new resource starts with an
            // empty comment list.
            comments = new List<Comment>();
        }
    }

    /// <summary>
    /// 文章资源
    /// </summary>
    public class ArticleResource : Resource
    {
        protected override string flag
        {
            get
            {
                return "articleInfo";
            }
        }

        public override MediaType Type
        {
            get { return MediaType.Article; }
        }

        public ArticleResource(string url) : base(url)
        {
            comments = new List<Comment>();
        }
    }
}
