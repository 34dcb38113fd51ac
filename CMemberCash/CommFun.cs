/*
 * Provides shared helpers for the cashier shell around one CommFun instance: the TLS protocol and
 * certificate policy for outgoing HttpWebRequest calls, file download through a temporary file,
 * JSON POST that returns a WebResult, reads and writes of the exe's appSettings, a display name
 * built from config and the assembly version, and logging to text files. The static constructor
 * reads MyLogLevel and sets TLS once before any member runs, and EnsureTls runs again before each
 * request. The log writers all go through AppendLog, which serializes writes on a static lock and
 * swallows write failures, and WriteLogFile, which rotates each file by a size limit read from
 * config on every write.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Configuration;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using CMemberCash.Entity;
using System.Reflection;

namespace CMemberCash
{
    /// <summary>
    /// 公共功能类
    /// </summary>
    public partial class CommFun
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so the Instance() call
        /// inside that constructor already finds this object.
        /// </summary>
        private static CommFun _instance = new CommFun();

        /// <summary>HTTP 请求超时（毫秒）</summary>
        private const int HttpTimeoutMs = 30000;

        /// <summary>下载超时（毫秒）</summary>
        private const int DownloadTimeoutMs = 120000;

        static CommFun()
        {
            // Read once per process, so a later change to MyLogLevel needs a restart. A missing
            // key gives an empty string, which is not "ERROR", so Info and Boot still write to
            // A_Info.txt.
            MyLogLevel = Instance().GetConfig("MyLogLevel");
            EnsureTls();
        }
        /// <summary>
        /// 获取公共对象
        /// </summary>
        /// <returns></returns>
        public static CommFun Instance()
        {
            // Recreates the instance only if the field has been set to null.
            if (_instance == null)
            {
                _instance = new CommFun();
            }
            return _instance;
        }

        /// <summary>
        /// 启用 TLS 1.0/1.1/1.2，不支持时退回仅 TLS 1.2。
        /// </summary>
        public static void EnsureTls()
        {
            try
            {
                // SecurityProtocol is process-wide and applies to every later connection made
                // through ServicePointManager.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                try
                {
                    // Reached only when the runtime rejects the combined flags; it then keeps TLS
                    // 1.2 alone.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Writes straight to the file with File.AppendAllText, outside AppendLog,
                        // so there is no lock and no size rotation; any failure here is swallowed.
                        File.AppendAllText(Application.StartupPath + "\\A_Error.txt",
                            "\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  TLS配置失败:" + ex.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 是否在 SSL 证书校验失败时仍放行（调试连 IP:8888 自签证书）。
        /// 默认关闭。配置项 IgnoreSslErrors，值为 1/true/yes 开启。
        /// </summary>
        public static bool IsIgnoreSslErrors()
        {
            try
            {
                // GetConfig returns an empty string for a missing key, so the result is false. "
                // True " is trimmed and matches case-insensitively, so it gives true.
                string v = (Instance().GetConfig("IgnoreSslErrors") ?? "").Trim();
                return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any error while reading config turns the option off.
                return false;
            }
        }

        /// <summary>
        /// 应用 HTTPS 证书策略（进程全局）。
        /// </summary>
        public static void ApplySslPolicy()
        {
            // The policy is set only when this method is called, so it must be called again after
            // IgnoreSslErrors changes.
            EnsureTls();
            try
            {
                // The callback replaces any earlier one for the whole process. A sender that is
                // not an HttpWebRequest, such as a raw SslStream, passes only with a certificate
                // that has no policy errors.
                if (IsIgnoreSslErrors())
                {
                    // 过渡：库壳 IP:8888 等非受信证书。Only hosts given as an IP address skip the
                    // check; named hosts, downloads among them, are still validated.
                    ServicePointManager.ServerCertificateValidationCallback =
                        (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                            || (sender is HttpWebRequest request && (request.RequestUri.HostNameType == UriHostNameType.IPv4
                                || request.RequestUri.HostNameType == UriHostNameType.IPv6));
                }
                else
                {
                    // 恢复默认链校验
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Instance().Error("ApplySslPolicy 失败", ex);
                }
                catch
                {
                }
            }
        }

        #region 文件下载
        /// <summary>
        /// 下载文件（二进制安全；先写 .download 再覆盖，失败清理）
        /// </summary>
        /// <param name="url">下载链接</param>
        /// <param name="savePath">本地保存路径（含文件名）</param>
        /// <param name="timeoutMs">超时毫秒数，默认 120000</param>
        public void DownloadFile(string url, string savePath, int timeoutMs = DownloadTimeoutMs)
        {
            // No progress callback and no expected size, so progress is never reported.
            DownloadFile(url, savePath, timeoutMs, null, 0);
        }

        /// <summary>
        /// 下载文件并周期性回调进度（用于界面进度条）
        /// </summary>
        /// <param name="url">下载链接</param>
        /// <param name="savePath">本地保存路径（含文件名）</param>
        /// <param name="onProgress">(已下载字节, 总字节)，总字节可能为 0 表示未知</param>
        /// <param name="expectedTotal">期望总大小（来自接口 fileSize），用于无 Content-Length 时</param>
        public void DownloadFile(string url, string savePath, Action<long, long> onProgress, long expectedTotal)
        {
            DownloadFile(url, savePath, DownloadTimeoutMs, onProgress, expectedTotal);
        }

        /// <summary>
        /// Streams the response into savePath + ".download" and moves it over savePath only after a
        /// non-empty body is complete. On any failure it deletes the temp file and rethrows, so an
        /// existing savePath is kept unless the failure comes during the final delete and move.
        /// </summary>
        public void DownloadFile(string url, string savePath, int timeoutMs, Action<long, long> onProgress, long expectedTotal)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("url");
            if (string.IsNullOrEmpty(savePath)) throw new ArgumentNullException("savePath");

            EnsureTls();

            // GetDirectoryName gives an empty string for a bare file name, so nothing is created
            // and the path resolves against the current directory.
            string dir = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string tmp = savePath + ".download";
            try
            {
                // Removes a temp file left behind by an earlier failed download.
                if (File.Exists(tmp)) File.Delete(tmp);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;

                long written = 0;
                // GetResponse throws WebException for 4xx and 5xx statuses. The status check below
                // therefore catches other non-200 replies, such as 206. That throw happens after
                // the temp file is opened, and the catch removes the file.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception("下载失败 HTTP " + (int)response.StatusCode + " " + response.StatusCode);
                    }

                    // Example: with no Content-Length header, ContentLength is -1. With
                    // expectedTotal 0, total stays 0 and onProgress gets 0 as the total, meaning
                    // unknown.
                    long total = response.ContentLength > 0 ? response.ContentLength : expectedTotal;
                    if (onProgress != null) onProgress(0, total > 0 ? total : 0);

                    // The 80 KB buffer means progress is reported at most once per 80 KB chunk
                    // read.
                    byte[] buffer = new byte[1024 * 80];
                    int readLen;
                    while ((readLen = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, readLen);
                        written += readLen;
                        if (onProgress != null)
                        {
                            onProgress(written, total > 0 ? total : 0);
                        }
                    }
                    // Flush(true) pushes the data to disk before the size check and the move.
                    fileStream.Flush(true);
                }

                // A 200 reply with an empty body is treated as a failure, so an empty file never
                // replaces savePath.
                if (written <= 0 || !File.Exists(tmp) || new FileInfo(tmp).Length <= 0)
                {
                    throw new Exception("下载内容为空：" + url);
                }

                // File.Move fails when the destination exists, so the old file is deleted first.
                // Between the two calls neither file exists.
                if (File.Exists(savePath)) File.Delete(savePath);
                File.Move(tmp, savePath);

                if (onProgress != null)
                {
                    // The last report always completes the bar. Example: written 500 and
                    // expectedTotal 0 gives (500, 500); with expectedTotal 600 it gives (500,
                    // 600).
                    onProgress(written, expectedTotal > 0 ? expectedTotal : written);
                }
            }
            catch
            {
                try
                {
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
                catch
                {
                }
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }
        #endregion

        #region HTTP POST（application/json）+ WebResult
        /// <summary>
        /// POST JSON，返回 WebResult
        /// </summary>
        public WebResult PostRequest(string strUrl, object param)
        {
            // An empty URL throws instead of returning a failed WebResult like the other error
            // paths do.
            if (string.IsNullOrEmpty(strUrl))
            {
                throw new Exception("参数strUrl不能为空");
            }

            EnsureTls();
            // Every failure path returns this object with code "444" and success false; only msg
            // changes.
            WebResult result = new WebResult
            {
                success = false,
                msg = "请求失败",
                data = null,
                code = "444"
            };

            string str = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(strUrl);
                request.Method = "POST";
                request.ContentType = "application/json; charset=UTF-8";
                request.Timeout = HttpTimeoutMs;
                request.ReadWriteTimeout = HttpTimeoutMs;

                // A null param sends an empty JSON object rather than the text "null".
                byte[] data = Encoding.UTF8.GetBytes(param == null ? "{}" : param.ToJson());
                // ContentLength is the UTF-8 byte count, not the character count, so multi-byte
                // characters are sized correctly.
                request.ContentLength = data.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    str = streamReader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(str))
                {
                    result.msg = "请求结果不能为空";
                    return result;
                }

                // Returns the server's WebResult as parsed, which may itself have success false. A
                // body that fails to parse falls into the general catch below.
                return str.ToObject<WebResult>();
            }
            catch (WebException wex)
            {
                // 读取错误响应体
                string errText = str;
                // The error body, for example the JSON of a 500 reply, is only logged. The caller
                // gets just wex.Message.
                if (wex.Response != null)
                {
                    try
                    {
                        using (WebResponse resp = wex.Response)
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            errText = sr.ReadToEnd();
                        }
                    }
                    catch (Exception exReadErr)
                    {
                        Error("读取HTTP错误响应失败", exReadErr);
                    }
                }

                // Info is dropped when MyLogLevel is "ERROR", so at that level the error body is
                // not recorded; the Error line below is always written.
                Info("PostRequest失败：返回值：" + errText + "，错误信息：" + wex.GetAllMessage());
                Error(string.Format("PostRequest失败。地址：{0}，参数：{1}",
                    strUrl, param == null ? "" : param.ToJson()), wex);
                result.msg = wex.Message;
                return result;
            }
            catch (Exception ex)
            {
                Info("PostRequest失败：返回值：" + str + "，错误信息：" + ex.GetAllMessage());
                Error(string.Format("PostRequest失败。地址：{0}，参数：{1}",
                    strUrl, param == null ? "" : param.ToJson()), ex);
                result.msg = ex.Message;
                return result;
            }
        }
        #endregion

        #region 配置操作
        /// <summary>
        /// 写入配置
        /// </summary>
        /// <param name="key">健</param>
        /// <param name="value">值</param>
        public void SetConfig(string key, string value)
        {
            Configuration cf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Only keys already present in appSettings are updated. A missing key is ignored
            // without an error.
            if (cf.AppSettings.Settings[key] != null)
            {
                cf.AppSettings.Settings[key].Value = value;
                cf.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, ConfigurationManager.AppSettings would keep serving the
                // cached old value.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        /// <summary>
        /// 读取配置
        /// </summary>
        /// <param name="key">健</param>
        /// <returns>值</returns>
        public string GetConfig(string key)
        {
            string value = string.Empty;
            // The exe configuration is opened on every call with no caching. WriteLogFile calls
            // this method on every log write.
            Configuration cf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (cf.AppSettings.Settings[key] != null)
            {
                value = cf.AppSettings.Settings[key].Value;
            }
            return value;
        }

        /// <summary>
        /// 登录界面、托盘等软件标识：配置项 SoftName + V版本（含 | 时直接拼接，否则以 | 分隔），与服务器 versionName 无关。
        /// 版本随壳 AssemblyVersion。
        /// </summary>
        public string GetSoftDisplayName()
        {
            string configured = (GetConfig("SoftName") ?? string.Empty).Trim();
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            Version v = asm.GetName().Version ?? new Version(0, 0, 0, 0);
            string verSuffix = "V" + v.Major + "." + v.Minor + "." + v.Build;
            if (string.IsNullOrEmpty(configured)) return verSuffix;

            if (configured.IndexOf('|') >= 0)
            {
                return configured + verSuffix;
            }
            return configured + "|" + verSuffix;
        }
        #endregion

        #region 错误日志
        /// <summary>
        /// 异常日志（写入 A_Error.txt）
        /// </summary>
        public void Error(Exception ex)
        {
            Error("未命名异常", ex);
        }

        public void Error(string msg)
        {
            Error(msg, null);
        }

        /// <summary>
        /// 记录异常（含堆栈）
        /// </summary>
        public void Error(string msg, Exception ex)
        {
            var sb = new StringBuilder();
            // Millisecond timestamps here let Error and Crash lines be ordered against each other,
            // while Info uses seconds.
            sb.Append("\r\n\r\n时间:").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.Append("  描述:").Append(msg ?? "");
            if (ex != null)
            {
                sb.Append("\r\n类型:").Append(ex.GetType().FullName);
                sb.Append("\r\n信息:").Append(ex.GetAllMessage());
                sb.Append("\r\n堆栈:").Append(ex.StackTrace ?? "");
                if (ex.InnerException != null)
                {
                    // Only one level of inner exception is written, and without its stack trace.
                    sb.Append("\r\n内部:").Append(ex.InnerException.GetType().FullName)
                        .Append(" - ").Append(ex.InnerException.Message);
                }
            }

            // Error entries are always written, whatever MyLogLevel is.
            AppendLog(ErrorLogFile, sb.ToString(), false);
        }

        /// <summary>
        /// 启动/UI 边界诊断日志
        /// </summary>
        public void Boot(string msg)
        {
            string line = "\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg;
            AppendLog(BootLogFile, line, false);
            // The comparison is exact and case-sensitive, so "error" in config still writes Boot
            // lines to A_Info.txt.
            if (MyLogLevel != "ERROR")
            {
                AppendLog(InfoLogFile, line, false);
            }
        }

        /// <summary>
        /// 是否弹出 UI 异常根因窗（默认关闭；配置项 ShowUiExceptionDialog，值 1 开启）
        /// </summary>
        public bool IsShowUiExceptionDialog()
        {
            // Only the value "1" turns the dialog on; "true" does not.
            return string.Equals(GetConfig("ShowUiExceptionDialog"), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 闪退/未处理异常独立日志（A_Crash.txt），并在 A_Error.txt 写索引行。
        /// </summary>
        public void Crash(string source, object exceptionObject, bool isTerminating = false)
        {
            Exception ex = exceptionObject as Exception;
            string text = FormatCrashBlock(source, ex, isTerminating);
            // An object thrown that is not an Exception gives a "(null)" message in the block, so
            // its ToString is added here.
            if (ex == null && exceptionObject != null)
            {
                text += "\r\n非Exception对象：" + exceptionObject.ToString();
            }

            // A terminating crash uses a durable flush so the entry reaches disk before the
            // process ends.
            AppendLog(CrashLogFile, text, isTerminating);

            // 索引行写 A_Error.txt，便于从 Error 日志跳到 Crash 文件
            string index = "\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                + "  [CRASH→详见A_Crash.txt] " + source + " | "
                + (ex != null ? ex.GetAllMessage() : (exceptionObject != null ? exceptionObject.ToString() : ""));
            // This index line goes to A_Error.txt with the same durability as the crash block.
            AppendLog(ErrorLogFile, index, isTerminating);
        }

        /// <summary>
        /// 闪退独立记录（静态入口，防首次调用时单例异常）
        /// </summary>
        public static void CrashStatic(string source, object exceptionObject, bool isTerminating = false)
        {
            // If Instance() or Crash throws, the fallback writes a short entry straight to the
            // base directory. It bypasses _logLock and rotation and swallows its own failures.
            try
            {
                Instance().Crash(source, exceptionObject, isTerminating);
            }
            catch
            {
                try
                {
                    string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, CrashLogFile);
                    using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.Write("\r\n======== CRASH(fallback) ========\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                            + "\r\n来源:" + source + "\r\n终止:" + isTerminating + "\r\n" + (exceptionObject ?? "") + "\r\n");
                        sw.Flush();
                        fs.Flush(true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each environment section sits in its own try, so a failure reading the version or
        /// process details drops only that part of the block.
        /// </summary>
        private static string FormatCrashBlock(string source, Exception ex, bool isTerminating)
        {
            StringBuilder b = new StringBuilder();
            b.Append("\r\n\r\n======== CRASH ========");
            b.Append("\r\n时间:").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            b.Append("\r\n来源:").Append(source ?? "");
            b.Append("\r\n进程将终止:").Append(isTerminating);
            try
            {
                Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                Version v = asm.GetName().Version;
                b.Append("\r\n壳版本:").Append(v != null ? v.ToString() : "");
            }
            catch
            {
            }
            try
            {
                b.Append("\r\nOS:").Append(Environment.OSVersion);
                b.Append("\r\nCLR:").Append(Environment.Version);
                b.Append("\r\n64BitOS:").Append(Environment.Is64BitOperatingSystem);
                b.Append("\r\n64BitProc:").Append(Environment.Is64BitProcess);
                b.Append("\r\nPID:").Append(System.Diagnostics.Process.GetCurrentProcess().Id);
                b.Append("\r\n线程:").Append(System.Threading.Thread.CurrentThread.ManagedThreadId);
                b.Append("\r\n路径:").Append(System.AppDomain.CurrentDomain.BaseDirectory);
            }
            catch
            {
            }
            if (ex != null)
            {
                b.Append("\r\n异常类型:").Append(ex.GetType().FullName);
                b.Append("\r\n错误信息:").Append(ex.GetAllMessage());
                // ToString includes the inner exceptions and stack traces, which the Error entries
                // shorten to one level.
                b.Append("\r\n完整详情:\r\n").Append(ex.ToString());
            }
            else
            {
                b.Append("\r\n错误信息:(null)");
            }

            return b.ToString();
        }

        /// <summary>
        /// 记录信息
        /// </summary>
        /// <param name="msg">产生异常信息</param>
        public void Info(string msg)
        {
            // At level "ERROR" Info writes nothing, including the PostRequest diagnostics.
            if (MyLogLevel == "ERROR")
            {
                return;
            }
            string content = "\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  描述:" + msg;
            AppendLog(InfoLogFile, content, false);
        }

        /// <summary>
        /// A static lock, so writes from every thread, including serial and UI callbacks, are
        /// serialized across all log files.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// The 5 MB default applies when LogMaxSizeMB is missing, not numeric, or not positive.
        /// </summary>
        private const long DefaultLogMaxBytes = 5 * 1024 * 1024;
        private const string CrashLogFile = "A_Crash.txt";
        private const string BootLogFile = "A_Boot.txt";
        private const string ErrorLogFile = "A_Error.txt";
        private const string InfoLogFile = "A_Info.txt";
        /// <summary>
        /// Set only in the static constructor and compared against the exact string "ERROR".
        /// </summary>
        private static string MyLogLevel;

        private void AppendLog(string fileName, string content, bool durableFlush)
        {
            lock (_logLock)
            {
                try
                {
                    // The startup path is tried first, with the base directory used if it is
                    // empty.
                    string filePath = Application.StartupPath;
                    if (string.IsNullOrEmpty(filePath))
                    {
                        filePath = System.AppDomain.CurrentDomain.BaseDirectory;
                    }
                    string fullPath = Path.Combine(filePath, fileName);
                    WriteLogFile(fullPath, content, durableFlush);
                }
                catch
                {
                    // Any failure, including a failed rotation, gets one retry under
                    // BaseDirectory, which may be the same folder. A second failure is dropped
                    // silently.
                    try
                    {
                        string fullPath2 = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, fileName);
                        WriteLogFile(fullPath2, content, durableFlush);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void WriteLogFile(string path, string content, bool durableFlush)
        {
            long maxBytes = DefaultLogMaxBytes;
            string cfg = GetConfig("LogMaxSizeMB");
            int mb;
            // Example: LogMaxSizeMB "2" gives 2 × 1024 × 1024 = 2097152 bytes. "0", "-1" or "abc"
            // keep the default.
            if (!string.IsNullOrEmpty(cfg) && int.TryParse(cfg, out mb) && mb > 0)
            {
                maxBytes = (long)mb * 1024 * 1024;
            }

            // The size is checked before writing, so a file can exceed the limit by one entry. The
            // previous .bak is replaced, so each log keeps at most the current file and one
            // backup.
            if (File.Exists(path) && new FileInfo(path).Length >= maxBytes)
            {
                string bak = path + ".bak";
                if (File.Exists(bak)) File.Delete(bak);
                File.Move(path, bak);
            }

            if (durableFlush)
            {
                // FileShare.ReadWrite lets another process keep the log open while this appends.
                // Flush(true) forces the bytes to disk.
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    sw.Write(content);
                    sw.Flush();
                    fs.Flush(true);
                }
            }
            else
            {
                File.AppendAllText(path, content, Encoding.UTF8);
            }
        }
        #endregion

    }
}
