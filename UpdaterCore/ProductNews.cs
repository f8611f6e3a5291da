using System;
using System.Collections.Generic;

namespace UpdaterCore
{
    /// <summary>
    /// 产品动态文章
    /// </summary>
    public class ProductNews
    {
        /// <summary>
        /// 文章标题
        /// </summary>
        public string? Title { get; set; }
        /// <summary>
        /// 文章作者
        /// </summary>
        public string? Author { get; set; }
        /// <summary>
        /// 文章链接
        /// </summary>
        public string? Url { get; set; }
        /// <summary>
        /// 发布时间
        /// </summary>
        public DateTime? PublishTime { get; set; }
        /// <summary>
        /// 图片地址
        /// </summary>
        public string? PreviewImage { get; set; }
        /// <summary>
        /// 文字预览
        /// </summary>
        public string? PreviewBody { get; set; }
    }

    /// <summary>
    /// Wraps the news collection in an object with a single List property, which may be null.
    /// </summary>
    public class ProductNewsList
    {
        public List<ProductNews>? List { get; set; }
    }

    /// <summary>
    /// One entry of ServerConfig.AboutList. Every field is optional and may be null.
    /// </summary>
    public class ProductAboutLink
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Image { get; set; }
        public string? LinkUrl { get; set; }
    }
}
