using System;
using System.Collections.Generic;

namespace CMemberCash.Entity
{
    [Serializable]
    public class PagDataContent
    {
        /// <summary>
        /// 获取总页数
        /// </summary>
        public int PageTotal { get; set; }

        /// <summary>
        /// 获取每页显示的数量
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// 页面数据总条数
        /// </summary>
        public long DataCount { get; set; }

        /// <summary>
        /// 当前页
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// 返回数据集合
        /// </summary>
        public System.Collections.IList DataList { get; set; }

        /// <summary>
        /// An int page number here, unlike the bool flags in PageingInfo.
        /// </summary>
        public int UpPage { get; set; }

        public int DownPage { get; set; }
    }
}
