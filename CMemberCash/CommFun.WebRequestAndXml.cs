/*
 * Sends an object as a JSON POST body and parses the JSON reply into a WebResult, and converts
 * objects to and from XML text or files with XmlSerializer. PostRequest1 logs every failure
 * through Error and then rethrows it, so callers still receive the original exception.
 * XmlDeserializeFromFile reads the file as text and hands it to XmlDeserialize.
 */
using System;
using System.Net;
using System.IO;
using CMemberCash.Entity;
using System.Configuration;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace CMemberCash
{
    public partial class CommFun
    {
        /// <summary>
        /// POST提交请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param">实体对象</param>
        /// <returns></returns>
        public WebResult PostRequest1(string url, object param)
        {
            // The empty-url exception below is raised inside this try, so it also goes through the
            // general catch and is logged before being rethrown.
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    throw new Exception("参数url不能为空");
                }

                //UTF-8请求编码 
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json; charset=UTF-8";
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(param.ToJson());
                // ContentLength must be the byte count, not the character count: one Chinese
                // character takes three UTF-8 bytes.
                webRequest.ContentLength = payload.Length;
                // ServicePointManager is process-wide, so this affects every later connection in
                // the application. Set before GetRequestStream, which opens the connection.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;  // 关键点
                //写入 Byte 类型   
                using (Stream writer = webRequest.GetRequestStream())
                {
                    writer.Write(payload, 0, payload.Length);
                    writer.Close();
                }
                //发送请求并获取相应回应数据  
                Stream stream = webRequest.GetResponse().GetResponseStream();
                using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string result = sr.ReadToEnd();
                    // An empty body is treated as a failure rather than passed to ToObject.
                    if (string.IsNullOrEmpty(result))
                    {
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
                        using (httpResponse)
                        using (var reader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                        {
                            var str = reader.ReadToEnd();
                            // Combines the status text with the body the server sent, e.g.
                            // "Internal Server Error" followed by that body.
                            outMsg = string.Format("{0} {1}", httpResponse.StatusDescription, str);
                        }
                    }
                }
                this.Error("PostRequest失败-1:" + outMsg, webex);
                // A bare throw keeps the original stack trace, and the WebException does not fall
                // into the catch below, so it is logged once.
                throw;

            }
            catch (Exception ex)
            {
                this.Error("PostRequest失败-2", ex);
                throw;
            }
        }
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

            // FileMode.Create overwrites an existing file; the checks above run first, so a bad
            // argument never truncates it.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var serializer = new XmlSerializer(o.GetType());
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineChars = "\r\n";
                // This encoding decides both the bytes written and the encoding named in the XML
                // declaration.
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
            // A missing file yields default(T), which is null for reference types, instead of an
            // exception. An existing but empty file still throws from XmlDeserialize.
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
            // The string is encoded back into bytes and read with the same encoding, so the
            // encoding must be able to represent every character in the text.
            using (var ms = new MemoryStream(encoding.GetBytes(s)))
            {
                using (var sr = new StreamReader(ms, encoding))
                {
                    return (T)xmlSerializer.Deserialize(sr);
                }
            }
        }
        #endregion

    }
}
