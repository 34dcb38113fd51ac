/*
 * Adds lenient numeric conversions for any object, each wrapping a Convert call and returning null
 * when it throws, plus a null test.
 */
namespace System
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// 系统功能扩展
    /// </summary>
    public static partial class SystemExpand
    {
        public static decimal? ToDecimal(this object val)
        {
            decimal? valDecimal = null;
            // In all four conversions, format, cast and overflow errors become null; e.g. "abc" or
            // 3000000000L passed to ToInt gives null. A null input is different: Convert returns 0
            // for it, not null.
            try
            {
                valDecimal = Convert.ToDecimal(val);
            }
            catch { }
            return valDecimal;
        }

        public static double? ToDouble(this object val)
        {
            double? valDouble = null;
            try
            {
                valDouble = Convert.ToDouble(val);
            }
            catch { }
            return valDouble;
        }

        public static long? ToLong(this object val)
        {
            long? valLong = null;
            try
            {
                valLong =Convert.ToInt64(val);
            }
            catch { }
            return valLong;
        }
        public static int? ToInt(this object val)
        {
            int? valInt = null;
            try
            {
                // A double is rounded, not truncated: 12.7 gives 13, and 12.5 gives 12 under
                // round-half-to-even.
                valInt = Convert.ToInt32(val);
            }
            catch { }
            return valInt;
        }

        /// <summary>
        /// 是否为null
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool IsNull(this object obj)
        {
            return obj == null;
        }
    }
}
