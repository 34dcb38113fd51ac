/*
 * Extension methods that convert objects to JSON text and back with Newtonsoft.Json, and join an
 * exception chain into one message. ToJson returns null instead of throwing and reports failures
 * through CommFun.Instance().Error.
 */
using CMemberCash;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace System
{
    public static partial class SystemExpand
    {
        public static string ToJson(this object obj)
        {
            try
            {
                if (obj == null)
                {
                    return null;
                }

                // Overrides the default ISO output for DateTime values, so date text has no time
                // zone or fractional seconds.
                var timeConverter = new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd HH:mm:ss" };
                return JsonConvert.SerializeObject(obj, timeConverter);
            }
            catch (Exception ex)
            {
                // Wrapped so that a failure while reporting still ends in null rather than an
                // exception.
                try
                {
                    CommFun.Instance().Error("ToJson序列化失败", ex);
                }
                catch
                {
                }
                return null;
            }
        }
        /// <summary>
        /// Unlike ToJson, this catches nothing, so malformed input throws from JsonConvert.
        /// </summary>
        public static T ToObject<T>(this string jsonString)
        {
            return JsonConvert.DeserializeObject<T>(jsonString);
        }

        /// <summary>
        /// 获取异常的所有异常信息
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetAllMessage(this Exception ex)
        {
            return getAllMessage("", ex);
        }
        /// <summary>
        /// 递归获取异常信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ex"></param>
        private static string getAllMessage(string msg, Exception ex)
        {
            string tmpMsg = msg;
            if (ex != null)
            {
                // Each inner message is appended after " - ", so an outer "A" with inner "B" gives
                // "A - B".
                if (tmpMsg == "")
                {
                    tmpMsg = ex.Message;
                }
                else
                {
                    tmpMsg = tmpMsg + " - " + ex.Message;
                }
                if (ex.InnerException != null)
                {
                    tmpMsg = getAllMessage(tmpMsg, ex.InnerException);
                }
            }
            // A null exception returns msg unchanged, so GetAllMessage(null) yields "".
            return tmpMsg;
        }

    }
}
