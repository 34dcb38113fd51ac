using System;
using System.Net;
using System.Net.Http;
using System.IO;
using CMemberCash.Entity;
using System.Configuration;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace CMemberCash
{
    public class CommFun
    {
        #region 单体模式
        /// <summary>
        /// Created eagerly, so Instance() always returns this object. The constructor is still
        /// public, so separate instances can exist.
        /// </summary>
        private static CommFun _instance = new CommFun();
        public static CommFun Instance()
        {
            if (_instance == null)
            {
                _instance = new CommFun();
            }
            return _instance;
        }
        #endregion

        /// <summary>
        /// POST提交请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param">实体对象</param>
        /// <returns></returns>
        public WebResult PostRequest1(string url, object param)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    throw new Exception("参数url不能为空");
                }

                HttpClient client = new HttpClient();
                //UTF-8请求编码 
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json; charset=UTF-8";
                byte[] payload;
                // A null param makes ToJson return null. GetBytes then throws, and the general
                // catch logs it and rethrows.
                payload = System.Text.Encoding.UTF8.GetBytes(param.ToJson());
                // Must be set before GetRequestStream and must equal the number of bytes written.
                webRequest.ContentLength = payload.Length;
                //写入 Byte 类型   
                using (Stream writer = webRequest.GetRequestStream())
                {
                    writer.Write(payload, 0, payload.Length);
                    writer.Close();
                }
                // ServicePointManager is process-wide, so this affects every later connection in
                // the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;  // 关键点
                //发送请求并获取相应回应数据  
                Stream stream = webRequest.GetResponse().GetResponseStream();
                using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string result = sr.ReadToEnd();
                    if (string.IsNullOrEmpty(result))
                    {
                        // An empty reply is treated as a failure. It is logged under "-2" and
                        // rethrown.
                        throw new Exception("请求结果不能为空");
                    }
                    return result.ToObject<WebResult>();
                }

            }
            catch (WebException webex)
            {
                string outMsg = string.Empty;
                //如果错误是真正的ProtocolError 则先读取返回结果
                if (webex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse httpResponse = webex.Response as System.Net.HttpWebResponse;
                    if (httpResponse != null)
                    {
                        var reader = new System.IO.StreamReader(httpResponse.GetResponseStream());
                        var str = reader.ReadToEnd();
                        outMsg = string.Format("{0} {1}", httpResponse.StatusDescription, str);
                    }
                }
                this.Error("PostRequest失败-1:" + outMsg, webex);
                // The WebException is logged once here, and the bare throw keeps its stack trace.
                // It does not reach the general catch below.
                throw;

            }
            catch (Exception ex)
            {
                this.Error("PostRequest失败-2", ex);
                throw;
            }
        }
        /// <summary>
        /// POST提交请求（捕获异常处理）
        /// </summary>
        /// <param name="strUrl">请求地址</param>
        /// <param name="param">参数对象（格式自行解析）</param>
        /// <returns></returns>
        public WebResult PostRequest(string strUrl, object param)
        {
            if (string.IsNullOrEmpty(strUrl))
            {
                throw new Exception("参数strUrl不能为空");
            }
            // This default is what callers get on any failure, so they must test success or code
            // "444". Only an empty URL throws.
            WebResult res = new WebResult()
            {
                success = false,
                msg = "请求失败",
                data = null,
                code = "444"
            };
            /*报错解决方案
             *The request was aborted: Could not create SSL/TLS secure channel.*/

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            //创建Http对象
            HttpClient client = new HttpClient();
            HttpResponseMessage res2 = null;
            try
            {
                StringContent content = null;
                // A null param posts with no body.
                if (param != null)
                {
                    content = new StringContent(param.ToJson(), Encoding.UTF8, "application/json");
                }
                // .Result blocks the calling thread and wraps failures in AggregateException,
                // which is caught below. A non-2xx status does not throw; its body is still
                // parsed.
                res2 = client.PostAsync(strUrl, content).Result;
                var result = res2.Content.ReadAsStringAsync().Result;

                res = result.ToObject<WebResult>();

                return res;
            }
            catch (Exception ex)
            {
                // ToJson on a null param returns null, which formats as empty.
                string outMsg = string.Format("API请求失败。地址：{0}，参数：{1}", strUrl, param.ToJson());
                this.Error(outMsg, ex);
                return res;
            }
            finally
            {
                // Both objects are disposed on success and failure alike, after the return value
                // is fixed.
                if (res2 != null)
                {
                    res2.Dispose();
                }
                client.Dispose();
            }
        }

        #region 操作配置文件
        /// <summary>
        /// 设置配置文件
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetConfig(string key, string value)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // A missing key is added rather than failing.
            if (config.AppSettings.Settings[key] != null)
                config.AppSettings.Settings[key].Value = value;
            else
                config.AppSettings.Settings.Add(key, value);
            // Writes the exe's .config file next to the executable. Modified mode saves only
            // changed settings.
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, GetConfig would keep returning the cached value until restart.
            ConfigurationManager.RefreshSection("appSettings");
        }
        /// <summary>
        /// 获取配置内容
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetConfig(string key)
        {
            // Null when the key is absent.
            string ss = ConfigurationManager.AppSettings[key];
            return ss;
        }
        #endregion

        #region XML序列化


        public void XmlSerializeToFile(object o, string path, Encoding encoding)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }
            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            // FileMode.Create truncates any existing file before writing begins.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var serializer = new XmlSerializer(o.GetType());
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineChars = "\r\n";
                // The same encoding sets the output bytes and the XML declaration.
                settings.Encoding = encoding;
                settings.IndentChars = ("    ");
                using (var xmlWriter = XmlWriter.Create(fileStream, settings))
                {
                    serializer.Serialize(xmlWriter, o);
                    xmlWriter.Close();
                }
            }
        }

        public T XmlDeserializeFromFile<T>(string path, Encoding encoding)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            if (encoding == null) throw new ArgumentNullException("encoding");
            // A missing file returns default(T), null for reference types, instead of throwing. An
            // empty file throws from XmlDeserialize.
            if (System.IO.File.Exists(path))
            {
                var xml = System.IO.File.ReadAllText(path, encoding);
                return XmlDeserialize<T>(xml, encoding);
            }
            return default(T);
        }

        public T XmlDeserialize<T>(string s, Encoding encoding)
        {
            if (string.IsNullOrEmpty(s)) throw new ArgumentNullException("s");
            if (encoding == null) throw new ArgumentNullException("encoding");

            var xmlSerializer = new XmlSerializer(typeof(T));
            // The text is encoded and decoded with the same encoding, so the round trip is
            // consistent.
            using (var ms = new MemoryStream(encoding.GetBytes(s)))
            {
                using (var sr = new StreamReader(ms, encoding))
                {
                    return (T)xmlSerializer.Deserialize(sr);
                }
            }
        }
        #endregion

        #region 文件形式的日志记录

        public void Error(Exception ex)
        {
            // The log sits beside the executable and is only ever appended to; nothing here trims
            // it.
            string pathFileName = Application.StartupPath + "\\A_Error.txt";
            string outMsg = "\r\n\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // A null exception logs an empty error text.
            outMsg += "\r\n错误：" + ex.GetAllMessage();
            System.IO.File.AppendAllText(pathFileName, outMsg);
        }
        public void Error(string msg, Exception ex)
        {
            string pathFileName = Application.StartupPath + "\\A_Error.txt";
            string outMsg = "\r\n\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  描述:" + msg;

            outMsg += "\r\n错误：" + ex.GetAllMessage();
            System.IO.File.AppendAllText(pathFileName, outMsg);
        }
        public void Info(string msg)
        {
            string pathFileName = Application.StartupPath + "\\A_Info.txt";
            string outMsg = "\r\n时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  描述:" + msg;
            System.IO.File.AppendAllText(pathFileName, outMsg);
        }
        #endregion
    }
}
