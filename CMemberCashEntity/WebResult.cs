using System;

namespace CMemberCash.Entity
{
    /// <summary>
    /// 封装系统返回的结果集
    /// </summary>
    [Serializable]
    public class WebResult
    {
        /// <summary>
        /// 业务号
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// 业务号附加数据 数据包
        /// </summary>
        public object data { get; set; }

        /// <summary>
        /// 描述信息
        /// </summary>
        public string msg { get; set; }

        /// <summary>
        /// 业务操作状态 true-成功;false-失败
        /// </summary>
        public bool success { get; set; }
    }
}
