namespace System
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// 系统功能扩展
    /// </summary>
    public static class SystemExpand
    {
        /// <summary>
        /// 将对象转换为json
        /// </summary>
        /// <param name="obj">可序列化类型对象</param>
        /// <returns></returns>
        public static string ToJson(this object obj)
        {
            // Returns null for a null object or if serialization throws, so callers must check for
            // null rather than catch.
            string result = null;
            try
            {
                if (obj != null)
                {
                    // Dates are written as "yyyy-MM-dd HH:mm:ss", so fractional seconds and any
                    // time-zone offset are dropped.
                    var timeConverter = new Newtonsoft.Json.Converters.IsoDateTimeConverter();
                    //这里使用自定义日期格式，默认是ISO8601格式                
                    timeConverter.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
                    JsonConverter[] converters = {timeConverter};
                    result = JsonConvert.SerializeObject(obj, converters);
                }
            }
            catch { }
            return result;
        }
        /// <summary>
        /// json数据转为object数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public static T ToObject<T>(this string jsonString)
        {

            // Nothing is caught here, so malformed JSON throws to the caller, unlike ToJson.
            T result = JsonConvert.DeserializeObject<T>(jsonString);

            return result;
        }

        /// <summary>
        /// 获取Exception所有的错误信息
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetAllMessage(this Exception ex)
        {
            return getAllMessage("", ex);
        }

        /// <summary>
        /// Walks the InnerException chain outermost first, joining with " - ". For example, "A"
        /// wrapping "B" gives "A - B", and a null exception gives "".
        /// </summary>
        private static string getAllMessage(string msg, Exception ex)
        {
            if (ex != null)
            {
                // An empty outer Message leaves msg empty, so the next message starts without a
                // leading separator.
                if (msg == "")
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = msg + " - " + ex.Message;
                }

                if (ex.InnerException != null)
                {
                    msg = getAllMessage(msg, ex.InnerException);
                }
            }
            return msg;
        }

        public static decimal? ToDecimal(this object val)
        {
            decimal? valDecimal = null;
            try
            {
                // Convert.ToDecimal(null) gives 0, not null. Null comes back only when the
                // conversion throws. Strings are parsed with the current culture.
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
                // Overflowing or non-numeric values give null. Doubles are rounded to even, so 2.5
                // becomes 2 and 3.5 becomes 4.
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
                // Same rules as ToLong, but anything outside the int range gives null.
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
