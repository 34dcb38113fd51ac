using System;

namespace CMemberCash.Entity
{
    /// <summary>
    /// The result of one operation, keyed by the card number it applied to.
    /// </summary>
    [Serializable]
    public class ResultData
    {
        /// <summary>
        /// 卡号
        /// </summary>
        public string cardId { get; set; }

        /// <summary>
        /// 操作状态 成功(true)/失败(false)
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string msg { get; set; }
    }
}
