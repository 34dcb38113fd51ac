/*
 * Links the cashier's Chromium page to local hardware and to a second monitor. A serial scale's
 * text is gathered, parsed into a weight, and pushed to the page's SetWeight_CSharp function. PLU
 * rows are written to data files that a native library sends to one model of scale. A native call
 * opens the cash drawer. A borderless form on the second monitor shows downloaded advert images
 * and cart data. Methods the page calls report their outcome as a WebResult serialised to JSON.
 */
using CMemberCash.Entity;
using CefSharp;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;

namespace CMemberCash.Hardware
{
    public class CMonitorScale
    {
        /// <summary>
        /// Native export that sends the PLU data described by the .ini files exe_DH_TMH writes; its
        /// int result is returned to the page.
        /// </summary>
        [DllImport("DhScalePluNet.dll", CharSet = CharSet.Unicode)]
        private static extern int dhSendPluDefault();

        /// <summary>
        /// Native export that opens the cash drawer through the named printer and reports success
        /// as a bool.
        /// </summary>
        [DllImport("Drawcash.dll")]
        static extern bool OpenDriverCash2(int code1, int code2, int code3, int code4, int code5, string printerName);

        public CefSharp.WinForms.ChromiumWebBrowser browser;

        /// <summary>
        /// One port object reused by each call to init; the scale's settings are applied to it
        /// again on every call.
        /// </summary>
        private SerialPort serialPort = new SerialPort();

        /// <summary>Text of a scale frame whose line end has not arrived yet.</summary>
        private readonly StringBuilder scaleBuffer = new StringBuilder();

        #region 副屏功能
        private SecondaryForm objForm2;
        #endregion

        /// <summary>
        /// Local folder for the advert images; UpdateUrl downloads into it and deletes from it.
        /// </summary>
        private string SecPath = Application.StartupPath + "\\wwwroot\\WebUI\\Cashier\\SecScreen";

        public CMonitorScale(CefSharp.WinForms.ChromiumWebBrowser _browser)
        {
            this.browser = _browser;
        }

        public string getComNameList()
        {
            WebResult res = new WebResult();
            try
            {
                string[] ports = SerialPort.GetPortNames();
                res.success = true;
                res.data = ports;
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = "获取串口失败：" + ex.Message;
            }
            return res.ToJson();
        }

        /// <summary>
        /// Closes the port if it is already open, so that a new port name and baud rate can be
        /// applied, and then reopens it.
        /// </summary>
        public string init(string _spPortName, string _spBaudRate)
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            serialPort.PortName = _spPortName;
            // A baud rate that is not numeric throws here, outside the try below, so the exception
            // reaches the caller and no JSON is returned.
            serialPort.BaudRate = Convert.ToInt32(_spBaudRate);
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;
            serialPort.DataBits = 8;
            // Removing before adding keeps exactly one handler attached when init is called again.
            serialPort.DataReceived -= new SerialDataReceivedEventHandler(Sp_DataReceived);
            serialPort.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            // The DataReceived event fires for even a single byte, so frames arrive in fragments,
            // which scaleBuffer reassembles.
            serialPort.ReceivedBytesThreshold = 1;
            serialPort.Handshake = Handshake.None;
            WebResult res = new WebResult();
            try
            {
                serialPort.Open();
                res.success = true;
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = "打开通讯称串口失败：" + ex.Message;
            }
            return res.ToJson();
        }

        private bool IsOpen()
        {
            return serialPort.IsOpen;
        }

        private void Open()
        {
            serialPort.Open();
        }

        private void Close()
        {
            serialPort.Close();
        }

        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!serialPort.IsOpen)
                {
                    return;
                }
                string str = "";

                if (!(serialPort.BytesToRead > 0))
                {
                    return;
                }

                try
                {
                    str = serialPort.ReadExisting();
                }
                catch
                {
                }
                // A chunk that is empty or only whitespace is dropped and never reaches the
                // buffer.
                if (string.IsNullOrEmpty(str.Trim()))
                {
                    return;
                }
                // A frame may arrive split over several events, so the text is gathered and only
                // what ends in a line end is parsed; the rest waits for the next event.
                scaleBuffer.Append(str);
                // Only the new chunk is checked for a line end; if it has none, the buffered text
                // waits for the next event.
                if (str.IndexOfAny(new[] { '\r', '\n' }) < 0)
                {
                    return;
                }
                str = scaleBuffer.ToString();
                // Example: buffered "01250\r\n012" gives lineEnd at the '\n'; "012" stays
                // buffered, and "01250\r" trimmed to "01250" is parsed.
                int lineEnd = str.LastIndexOfAny(new[] { '\r', '\n' });
                scaleBuffer.Clear().Append(str.Substring(lineEnd + 1));
                str = str.Substring(0, lineEnd).TrimEnd('\r', '\n');

                // Takes the last 4 or 5 digits at the end of the complete frames; the lookahead
                // with {0} only anchors at end of string. Example: "...01250" gives 1.25.
                string weightStr = Regex.Match(str, @"\d{4,5}(?=[\d\D]{0}$)").Value;
                // If the complete text does not end in 4 or 5 digits, nothing is sent to the page.
                if (string.IsNullOrEmpty(weightStr.Trim()))
                {
                    return;
                }
                // A zero reading, four or five digits, is not pushed, so the page keeps the last
                // non-zero weight.
                if (weightStr == "0000" || weightStr == "00000")
                {
                    return;
                }

                // The digits are read as thousandths, so "12345" becomes 12.345.
                double weight = Convert.ToInt32(weightStr) / 1000.0;

                // Calls the page's global SetWeight_CSharp function with the weight as a number.
                browser.ExecuteScriptAsync("SetWeight_CSharp", weight);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("错误方法CMonitorScale.Sp_DataReceived:接收数据失败", ex);
            }
        }


        /// <summary>
        /// Sends a command and collects the reply until StCmd appears in it, waiting at most about
        /// three seconds.
        /// </summary>
        private String ATCommand(String ATCmd, String StCmd)
        {
            String str = "";

            // A carriage return is added unless the command already ends with one or with the 0x1A
            // character; WriteLine then appends the port's NewLine after it.
            if (!ATCmd.EndsWith("\x001A") && !ATCmd.EndsWith("\r") && !ATCmd.EndsWith("\r\n"))
            {
                ATCmd += "\r";
            }
            serialPort.WriteLine(ATCmd);
            if (serialPort.BytesToRead > 0)
            {
                str = serialPort.ReadExisting();
                // If the sent command shows up later in the reply, any text before it is cut off.
                if (str.IndexOf(ATCmd) > 0)
                {
                    str = str.Substring(str.IndexOf(ATCmd));
                }
            }
            // Polls three times, one second apart, and stops early once StCmd is found; the text
            // collected so far is returned either way.
            for (int i = 0; i < 3; i++)
            {
                System.Threading.Thread.Sleep(1000);
                str += serialPort.ReadExisting();
                if (str.IndexOf(StCmd) >= 0)
                {
                    break;
                }
            }
            return str;
        }

        public int synDataToScale(List<object> codeList, List<object> pluList, List<object> nameList, List<object> priceList, string scaleType, string IP)
        {

            // These three comparisons together require all four lists to be the same length;
            // otherwise 401 is returned before any file is written.
            if (codeList.Count != pluList.Count ||
                nameList.Count != priceList.Count ||
                codeList.Count != nameList.Count)
            {
                //比较商品Code、Plu、Name、Price数量。数量不对的话，则报错。
                return 401;
            }
            // Only this one scale type string is handled; any other type returns 0 without writing
            // anything.
            if (scaleType == "大华TM-H系列")
            {
                return this.exe_DH_TMH(codeList, pluList, nameList, priceList, scaleType, IP);
            }

            return 0;
        }

        /// <summary>
        /// Writes three small .ini files and the PLU data file into the application base folder,
        /// each file replaced on every call, and then hands off to the native sender.
        /// </summary>
        private int exe_DH_TMH(List<object> codeList, List<object> pluList, List<object> nameList, List<object> priceList, string scaleType, string IP)
        {
            string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;

            //生成dhip.ini文件
            FileStream fip = new FileStream(baseDir + "dhip.ini", System.IO.FileMode.Create);
            StreamWriter wip = new StreamWriter(fip);
            // The IP is followed by a tab and 3.
            wip.WriteLine(IP + "\t3");
            wip.Flush();
            wip.Close();
            fip.Close();

            ////生成dhpluversion.ini文件
            FileStream fver = new FileStream(baseDir + "dhpluversion.ini", System.IO.FileMode.Create);
            StreamWriter wver = new StreamWriter(fver);
            wver.WriteLine("PLU_VERSION\t3");
            wver.Flush();
            wver.Close();
            fver.Close();

            //生成"dhplupathname.ini"文件
            FileStream fPath = new FileStream(baseDir + "dhplupathname.ini", System.IO.FileMode.Create);
            StreamWriter wPath = new StreamWriter(fPath, Encoding.GetEncoding("GB2312"));
            // The path file points the native library at the data file written below; it and the
            // data file use GB2312 encoding.
            wPath.WriteLine("_PLU_PATH_\t" + baseDir + "data_plu_tma07.txt");
            wPath.Flush();
            wPath.Close();
            fPath.Close();

            FileStream f = new FileStream(baseDir + "data_plu_tma07.txt", System.IO.FileMode.Create);
            StreamWriter w = new StreamWriter(f, Encoding.GetEncoding("GB2312"));

            for (int i = 0; i < codeList.Count; i++)
            {
                // 1P（标签类型）0000A（PLU编号） 0000001（条码编号） 0000021价格 0000000 商品类型（电子秤编码？默认全0）    00000标签打印次数    00标签显示&打印位置（麦头、右侧备注、外包装信息、左侧点击信息）  图片名称信息（店铺扩充用，全0）  ##商品名##商品名##商品名（商品名显示三行，必须按照此格式）
                string labelPrinterType = "1P";  //标签类型
                // Example: PLU 12 becomes "0012A", code 345 becomes "0000345", and price 1250
                // becomes "001250"; PadLeft never shortens longer values.
                string PLUNum = pluList[i].ToString().PadLeft(4, '0') + "A"; //PLU编码
                string barcodeNum = codeList[i].ToString().PadLeft(7, '0'); //条码编号
                string price = priceList[i].ToString().PadLeft(6, '0'); //价格
                string productType = "0"; //商品类型 默认都是0
                string printTimes = "00000"; //标签打印次数 一般是00000
                string printPos = "00";//标签显示&打印位置 一般是00
                string picInfo = "00000000000000000000000000";//图片名称信息 一般是00000000000000000000000000

                // The same name is repeated for three display lines, so "Apple" gives
                // "##Apple##Apple##Apple".
                string nameLines = "##" + nameList[i]?.ToString() + "##" + nameList[i]?.ToString() + "##" + nameList[i]?.ToString();
                // A name over 12 chars returns 410 with the data file left partly written and
                // closed; earlier rows are not sent.
                if (nameList[i].ToString().Length > 12)//每行的商品名称长度不能大于12，如果大于则停止并返回
                {
                    w.Close();
                    f.Close();
                    return 410;
                }
                // Fields are joined in this order, with picInfo written twice and each row's name
                // lines last.
                string line = labelPrinterType + PLUNum + barcodeNum + price + productType + picInfo + printTimes + printPos + picInfo + nameLines;

                w.WriteLine(line);
            }
            w.Flush();
            w.Close();
            f.Close();

            // The native result is returned as it stands.
            return dhSendPluDefault();
        }

        public string openCashBox(string _printerName)
        {
            WebResult res = new WebResult();
            try
            {
                // A false result is turned into an exception so that it ends up in the failure
                // JSON with its message.
                bool result = OpenDriverCash2(27, 112, 0, 128, 128, _printerName);
                if (!result)
                {
                    throw new Exception("OpenDriverCash2返回false");
                }
                res.success = true;
                res.data = 1;
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = "打开钱箱失败：" + ex.Message;
            }
            return res.ToJson();
        }

        /// <summary>
        /// Exits the whole application, not only this window.
        /// </summary>
        public void fromClose()
        {
            Application.Exit();
        }
        public void fromMaximized()
        {
        }
        public void fromMinimized()
        {
        }

        #region 副屏功能

        public void initSecScreen(string dataJson)
        {
            try
            {
                // With only one monitor, nothing happens.
                if (Screen.AllScreens.Length <= 1)
                {
                    return;
                }

                SecondScreen secObj = dataJson.ToObject<SecondScreen>();
                // The JSON must carry SS_IsOpen equal to 1, or the second screen is left as it is.
                if (secObj.SS_IsOpen != 1)
                {
                    return;
                }


                // The form is placed on the second monitor in Screen.AllScreens.
                CommFun.Instance().Info($"取得副屏数量：{Screen.AllScreens.Length}");

                //打开副屏
                Screen src = Screen.AllScreens[1];
                // A form from an earlier call is closed, so only one stays on the second screen.
                if (objForm2 != null && !objForm2.IsDisposed)
                {
                    objForm2.Close();
                }
                objForm2 = new SecondaryForm();
                objForm2.ShowInTaskbar = false;
                objForm2.StartPosition = FormStartPosition.Manual;
                // The form is moved to the second monitor's working area before it is shown and
                // maximised.
                objForm2.Location = src.WorkingArea.Location;
                objForm2.Size = src.WorkingArea.Size;
                objForm2.FormBorderStyle = FormBorderStyle.None;
                objForm2.WindowState = FormWindowState.Maximized;
                // The form keeps this JSON and sends it to its page each time a frame finishes
                // loading.
                objForm2.dataJson = dataJson;
                objForm2.Show();

                // Adverts are downloaded after the form is shown, on this same thread.
                UpdateUrl(secObj.SS_DataList);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error(ex);
            }
        }

        private string UpdateUrl(string SS_DataList)
        {
            // An empty or "[]" list returns at once, so nothing is downloaded and nothing is
            // deleted.
            if (string.IsNullOrEmpty(SS_DataList) || SS_DataList == "[]")
            {
                return "[]";
            }

            if (!Directory.Exists(SecPath))
            {
                Directory.CreateDirectory(SecPath);
            }

            //下载最新的副屏广告图
            string secBaseDir = Path.GetFullPath(SecPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: a URL ending in "/img/b.png" is stored as "b.png" in the folder, and it is
            // downloaded only if that file is missing.
            List<SecScreen_Data> list = SS_DataList.ToObject<List<SecScreen_Data>>();
            foreach (var item in list)
            {
                if (!string.IsNullOrEmpty(item.Url))
                {
                    string fileName = item.Url.Substring(item.Url.LastIndexOf("/") + 1);
                    string localFileUrl = Path.GetFullPath(Path.Combine(secBaseDir, fileName));
                    // A name that resolves outside the advert folder is skipped.
                    if (!localFileUrl.StartsWith(secBaseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        continue; //文件只能保存在副屏目录下
                    }
                    if (!File.Exists(localFileUrl)) //校验一下文件是否已经存在
                    {
                        using (WebClient client = new WebClient()) //一个用于向或者从URI标识的资源发送或接收数据的类。
                        {
                            client.DownloadFile(item.Url, localFileUrl);
                        }

                    }
                }

            }

            //写文件名
            List<string> imgs = Directory.GetFiles(SecPath).ToList();
            // If the folder is empty, "[]" is returned.
            if (imgs == null || imgs.Count == 0)
            {
                return "[]";
            }

            //判断如果本地有图片已经不存在于服务器 那么删除
            for (int i = 0; i < imgs.Count; i++)
            {
                // The file name is taken after the last backslash, to match against the URLs.
                string fileName = imgs[i].Substring(imgs[i].LastIndexOf("\\") + 1);

                // Local files whose names appear in no listed URL are deleted; matching is a
                // substring test, and items with a null Url match nothing.
                if (!list.Where(data => data.Url != null && data.Url.Contains(fileName)).Any())
                {
                    File.Delete(imgs[i]);
                    // After RemoveAt, i is decremented so the next file, which has moved into slot
                    // i, is still checked.
                    imgs.RemoveAt(i);
                    i--;
                }
            }
            // Returns the full paths of the files that remain, as JSON.
            return imgs.ToJson();
        }


        #endregion 副屏功能
        //收银端发送数据给副屏
        public void sendCartData(string dataJson)
        {
            // Does nothing until initSecScreen has created the form.
            if (objForm2 == null)
            {
                return;
            }

            // Cart updates go out with dataType 0, and the form's initial load sends dataType 1,
            // so the page can tell them apart.
            objForm2.SendDataToWeb(0, dataJson);
        }

    }
}
