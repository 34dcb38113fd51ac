using System;

namespace CMemberCash.Entity
{
    /// <summary>
    /// 分页类
    /// </summary>
    [Serializable]
    public class PageingInfo
    {
        /// <summary>
        /// 记录数
        /// </summary>
        public long DataCount { get; set; } = 0;

        /// <summary>
        /// 共计的页数
        /// </summary>
        public int PageCount { get; set; } = 0;

        /// <summary>
        /// 当前的页码
        /// </summary>
        public int PageIndex { get; set; } = 1;

        /// <summary>
        /// 每一页的数量
        /// </summary>
        public int PageSize { get; set; } = 20;

        /// <summary>
        /// 是否有上一页
        /// </summary>
        public bool UpPage { get; set; } = false;

        /// <summary>
        /// 是否有下一页
        /// </summary>
        public bool DownPage { get; set; } = false;

        /// <summary>
        /// 分页的类型
        /// </summary>
        public int PageType { get; set; } = 0;
    }
}
