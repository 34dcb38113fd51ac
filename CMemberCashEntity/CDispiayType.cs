namespace CMemberCash.Entity
{
    /// <summary>
    /// 客显类型
    /// </summary>
    public enum CDispiayType
    {
        /// <summary>
        /// 清除
        /// </summary>
        Clear = 0,

        /// <summary>
        /// 消费金额
        /// </summary>
        Price = 1,

        /// <summary>
        /// 合计
        /// </summary>
        Total = 2,

        /// <summary>
        /// 实收
        /// </summary>
        Recive = 3,

        /// <summary>
        /// 找零
        /// </summary>
        Change = 4
    }
}
