/*
 * Exposes hardware and window operations to the embedded web page, as methods that either return
 * WebResult JSON strings or act directly. It drives two kinds of serial devices: receipt-printer
 * ports, kept in a static list keyed by port name and used under _lock, and a single scale port.
 * The scale port's DataReceived handler buffers text under _scaleLock, extracts a weight and calls
 * the page script SetWeight_CSharp. It also writes product files and calls a native library to
 * push item data to a scale, opens a cash drawer through another native library, forwards messages
 * through the MQTT client, and drives the main and secondary forms through MainForm.SafeUi. init
 * must run before scale readings arrive, and ShutdownHardware closes the scale port and every
 * cached printer port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CMemberCash.BLL;
using CMemberCash.Entity;

namespace CMemberCash
{
    public class CMonitorScale
    {
        /// <summary>
        /// Page browser used to deliver scale weights and handed to the MQTT client.
        /// </summary>
        public ChromiumWebBrowser browser = null;
        public MainForm _MainForm = null;
        /// <summary>
        /// Printer ports shared by all instances and keyed by PortName; every access in this class
        /// happens inside lock(_lock).
        /// </summary>
        private static List<SerialPort> portList = new List<SerialPort>();
        private readonly object _lock = new object();
        /// <summary>
        /// The one scale port, reconfigured in place by init, read by Sp_DataReceived and
        /// ATCommand, and guarded by _scaleLock.
        /// </summary>
        private SerialPort serialPort = new SerialPort();
        private readonly object _scaleLock = new object();
        /// <summary>Text of a scale frame whose line end has not arrived yet; used under _scaleLock.</summary>
        private readonly StringBuilder _scaleBuffer = new StringBuilder();

        public CMonitorScale(MainForm _PMainForm, ChromiumWebBrowser _browser)
        {
            _MainForm = _PMainForm;
            browser = _browser;
        }

        /// <summary>
        /// 获取串口列表
        /// </summary>
        /// <returns></returns>
        public string getComNameList()
        {
            // data holds the port names the operating system reports, which can be an empty array
            // when there are none; on failure the message is returned to the page and also logged.
            Entity.WebResult result = new Entity.WebResult();
            try
            {
                string[] data = SerialPort.GetPortNames();
                result.success = true;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.success = false;
                result.msg = "获取串口失败：" + ex.Message;
                CommFun.Instance().Error("硬件getComNameList失败", ex);
            }
            return result.ToJson();
        }


        #region 小票打印机
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="PortName"></param>
        /// <param name="BaudRate"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        public string sendCommand(string PortName, string BaudRate, string command)
        {
            // Opens or reuses a cached port for PortName and writes command as UTF-8 bytes,
            // returning WebResult JSON. Any failure, including a non-numeric BaudRate that
            // Convert.ToInt32 rejects, is logged and returned as success=false with the exception
            // message.
            try
            {
                if (string.IsNullOrEmpty(PortName)) { throw new Exception("参数PortName不能为空"); }
                if (string.IsNullOrEmpty(BaudRate)) { throw new Exception("参数BaudRate不能为空"); }
                if (string.IsNullOrEmpty(command)) { throw new Exception("参数command不能为空"); }
                lock (_lock)
                {
                    if (portList == null) portList = new List<SerialPort>();
                    var selectSerialPort = portList.FirstOrDefault(a => a.PortName == PortName);
                    // A cached port with a different baud rate is torn down and replaced, and each
                    // teardown step has its own catch so a failing step does not stop the others.
                    // For example, COM3 cached at 9600 and requested at 115200 is closed, removed
                    // and disposed, then recreated below at 115200.
                    if (selectSerialPort != null && selectSerialPort.BaudRate != Convert.ToInt32(BaudRate))
                    {
                        try { selectSerialPort.DiscardInBuffer(); selectSerialPort.DiscardOutBuffer(); } catch { }
                        try { selectSerialPort.Close(); } catch { }
                        portList.Remove(selectSerialPort);
                        try { selectSerialPort.Dispose(); } catch { }
                        selectSerialPort = null;
                    }
                    // New ports use 8 data bits, no parity, one stop bit and 500 ms timeouts. A
                    // port is added to the cache only after Open succeeds, so a port that fails to
                    // open is not kept.
                    if (selectSerialPort == null)
                    {
                        selectSerialPort = new SerialPort();
                        selectSerialPort.PortName = PortName;
                        selectSerialPort.BaudRate = Convert.ToInt32(BaudRate);
                        selectSerialPort.StopBits = StopBits.One;
                        selectSerialPort.DataBits = 8;
                        selectSerialPort.Parity = Parity.None;
                        selectSerialPort.ReadTimeout = 500;
                        selectSerialPort.WriteTimeout = 500;
                        selectSerialPort.Open();
                        portList.Add(selectSerialPort);
                    }
                    // Reopens a cached port that has been closed since it was cached.
                    if (!selectSerialPort.IsOpen)
                        selectSerialPort.Open();
                    if (!SendWithRetry(selectSerialPort, Encoding.UTF8.GetBytes(command), 3))
                    {
                        throw new Exception("串口写入失败");
                    }
                }
                WebResult result = new WebResult();
                result.success = true;
                return result.ToJson();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("硬件sendCommand失败", ex);
                WebResult result = new WebResult();
                result.success = false;
                result.msg = "发送指令失败：" + ex.Message;
                return result.ToJson();
            }
        }

        /// <summary>
        /// 发送打印指令重试
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="command"></param>
        /// <param name="maxRetries"></param>
        /// <returns></returns>
        private bool SendWithRetry(SerialPort serialPort, byte[] command, int maxRetries = 3)
        {
            // Tries the write up to maxRetries times, pausing 200 ms after each failure and 50 ms
            // after a success before returning true. If all 3 attempts hit the 500 ms write
            // timeout, the call takes roughly 3 × (500 + 200) = 2.1 s before returning false. With
            // maxRetries 0 it returns false without writing.
            int retries = 0;
            while (retries < maxRetries)
            {
                if (SendCommand(serialPort, command))
                {
                    Thread.Sleep(50);  // 发送成功后等待
                    return true;
                }
                retries++;
                Thread.Sleep(200);  // 发送失败后等待 200ms 再重试
            }
            return false;
        }

        /// <summary>
        /// 发送打印指令
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool SendCommand(SerialPort serialPort, byte[] command)
        {
            // Reports every problem as false rather than throwing, so SendWithRetry can decide
            // whether to retry; each failure kind is logged with its own message.
            if (serialPort == null || !serialPort.IsOpen)
            {
                CommFun.Instance().Error("SendCommand：串口未打开");
                return false;
            }

            try
            {
                serialPort.Write(command, 0, command.Length);  // 发送命令
                return true;  // 发送成功
            }
            catch (TimeoutException ex)
            {
                CommFun.Instance().Error("SendCommand：发送超时", ex);
            }
            catch (InvalidOperationException ex)
            {
                CommFun.Instance().Error("SendCommand：串口未打开", ex);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("SendCommand：发送失败", ex);
            }
            return false;  // 如果发生异常，返回 false
        }
        #endregion

        #region 电子秤
        /// <summary>
        /// 初始化串口
        /// </summary>
        /// <param name="_spPortName"></param>
        /// <param name="_spBaudRate"></param>
        /// <returns></returns>
        public string init(string _spPortName, string _spBaudRate)
        {
            // Reconfigures the shared scale port in place and opens it, returning WebResult JSON.
            // The port is closed first because SerialPort rejects a PortName change while the port
            // is open.
            lock (_scaleLock)
            {
                if (serialPort.IsOpen) { serialPort.Close(); }
                serialPort.PortName = _spPortName;
                serialPort.BaudRate = Convert.ToInt32(_spBaudRate);
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.DataBits = 8;
                // Removing the handler before adding it keeps exactly one subscription however
                // many times init runs, so each arrival is handled once.
                serialPort.DataReceived -= new SerialDataReceivedEventHandler(Sp_DataReceived);
                serialPort.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
                // A threshold of 1 raises DataReceived as soon as any byte arrives, which is why
                // Sp_DataReceived buffers partial frames.
                serialPort.ReceivedBytesThreshold = 1;
                serialPort.Handshake = Handshake.None;
                WebResult result = new WebResult();
                try
                {
                    serialPort.Open();
                    result.success = true;
                }
                catch (Exception ex)
                {
                    result.success = false;
                    result.msg = "打开通讯称串口失败：" + ex.Message;
                    CommFun.Instance().Error("通讯秤init打开串口失败", ex);
                }
                return result.ToJson();
            }
        }

        private bool IsOpen()
        {
            lock (_scaleLock)
            {
                return serialPort.IsOpen;
            }
        }

        private void Open()
        {
            lock (_scaleLock)
            {
                serialPort.Open();
            }
        }

        private void Close()
        {
            lock (_scaleLock)
            {
                serialPort.Close();
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void ShutdownHardware()
        {
            lock (_scaleLock)
            {
                try
                {
                    // The handler is detached before Close so no further weights reach the page;
                    // init attaches it again.
                    if (serialPort != null && serialPort.IsOpen)
                    {
                        serialPort.DataReceived -= Sp_DataReceived;
                        serialPort.Close();
                    }
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Error("关闭通讯秤串口失败", ex);
                }
            }
            // Printer ports are closed after the scale lock is released, so the two locks are
            // taken one after the other and not nested. An error on one port is swallowed so the
            // remaining ports are still closed and disposed, and the list is emptied at the end.
            lock (_lock)
            {
                if (portList == null)
                {
                    return;
                }

                foreach (var item in portList.ToList())
                {
                    try
                    {
                        if (item != null && item.IsOpen)
                        {
                            item.Close();
                        }
                    }
                    catch
                    {
                        // 忽略关闭硬件失败
                    }
                    try
                    {
                        item?.Dispose();
                    }
                    catch
                    {
                    }
                }

                portList.Clear();
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. Reading and buffering happen under _scaleLock,
        /// while parsing and the script call happen after the lock is released.
        /// </summary>
        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string stringData = null;
            try
            {
                //读取称重的质量
                lock (_scaleLock)
                {
                    // Returns quietly if the port was closed between the arrival of bytes and this
                    // call, or if nothing is left to read.
                    if (!serialPort.IsOpen)
                    {
                        return;
                    }
                    var bytesToRead = serialPort.BytesToRead;
                    if (bytesToRead <= 0)
                    {
                        return;
                    }
                    try
                    {
                        stringData = serialPort.ReadExisting();
                    }
                    catch
                    {
                        return;
                    }
                    // A frame may arrive split over several calls, so the text is gathered and
                    // only what ends in a line end is parsed; the rest waits for the next call.
                    _scaleBuffer.Append(stringData);
                    // Only the new chunk is checked for a line end, because any earlier line end
                    // would already have been consumed. Example: buffer "+ 012" plus chunk
                    // "50\r\n+ 0" yields "+ 01250\r" to parse, which trims to "+ 01250", and keeps
                    // "+ 0" for the next call.
                    if (stringData.IndexOfAny(new[] { '\r', '\n' }) < 0)
                    {
                        return;
                    }
                    stringData = _scaleBuffer.ToString();
                    int lineEnd = stringData.LastIndexOfAny(new[] { '\r', '\n' });
                    _scaleBuffer.Clear().Append(stringData.Substring(lineEnd + 1));
                    stringData = stringData.Substring(0, lineEnd);
                }

                // Text made only of spaces or line ends is ignored. When several lines arrive
                // together, only the digits at the very end of the last line are used.
                if (string.IsNullOrEmpty(stringData) || string.IsNullOrEmpty(stringData.Trim()))
                {
                    return;
                }
                // Takes the last 4 or 5 consecutive digits at the end of the complete readings, line
                // end trimmed. For example, "+ 01250\r\n" gives "01250", which is 1250 / 1000 = 1.25
                // sent to the page.
                string res = Regex.Match(stringData.Trim(), @"\d{4,5}(?=[\d\D]{0}$)").Value;
                if (string.IsNullOrEmpty(res.Trim())) { return; }
                // A zero reading, "0000" or "00000", is dropped.
                if (res == "0000" || res == "00000") { return; }
                // Division by 1000.0 gives three decimals; the largest five-digit reading, 99999,
                // becomes 99.999.
                var weight = Convert.ToInt32(res) / 1000.0;
                // ExecuteScriptAsync calls the page function SetWeight_CSharp with the number as
                // its argument and does not wait for it.
                browser.ExecuteScriptAsync("SetWeight_CSharp", weight); //js中的方法
            }
            catch (Exception error)
            {
                CommFun.Instance().Error("错误方法CMonitorScale.Sp_DataReceived:接收数据失败", error);
            }
        }

        /// <summary>
        /// Writes a command and collects the reply under _scaleLock. A command without a terminator
        /// gets "\r" appended, and WriteLine then adds the port's NewLine as well. Text already
        /// waiting is read at once, and anything before the echoed command is dropped. Then up to
        /// three reads one second apart append more text, stopping early once StCmd appears, so the
        /// call can take about 3 s and returns whatever has arrived by then.
        /// </summary>
        private string ATCommand(string ATCmd, string StCmd)
        {
            lock (_scaleLock)
            {
                string response = "";
                if (!ATCmd.EndsWith("\u001a") && !ATCmd.EndsWith("\r") && !ATCmd.EndsWith("\r\n"))
                {
                    ATCmd += "\r";
                }
                serialPort.WriteLine(ATCmd);
                int attempt;
                if (serialPort.BytesToRead > 0)
                {
                    response = serialPort.ReadExisting();
                    if (response.IndexOf(ATCmd) > 0)
                    {
                        response = response.Substring(response.IndexOf(ATCmd));
                    }
                }
                for (attempt = 0; attempt < 3; attempt++)
                {
                    Thread.Sleep(1000);
                    response += serialPort.ReadExisting();
                    if (response.IndexOf(StCmd) >= 0)
                    {
                        break;
                    }
                }
                return response;
            }
        }
        /// <summary>
        /// Returns 401 when the four lists differ in length. For the one supported scaleType it
        /// returns exe_DH_TMH's code, and for any other type it returns 0 without sending anything.
        /// </summary>
        public int synDataToScale(List<object> codeList, List<object> pluList, List<object> nameList, List<object> priceList, string scaleType, string IP)
        {
            if (codeList.Count != pluList.Count)
            {
                return 401;
            }
            if (codeList.Count != nameList.Count || nameList.Count != priceList.Count)
            {
                return 401;
            }
            else if (scaleType == "大华TM-H系列")
            {
                return exe_DH_TMH(codeList, pluList, nameList, priceList, scaleType, IP);
            }
            return 0;
        }

        /// <summary>
        /// Native entry point called after exe_DH_TMH has written its ini and product files; its
        /// int result becomes synDataToScale's return value.
        /// </summary>
        [DllImport("DhScalePluNet.dll", EntryPoint = "dhSendPluDefault", CharSet = CharSet.Unicode)]
        private static extern int dhSendPluDefault();
        private int exe_DH_TMH(List<object> codeList, List<object> pluList, List<object> nameList, List<object> priceList, string scaleType, string IP)
        {
            // Writes three ini files and one product file in the application base directory,
            // replacing existing copies because of FileMode.Create, then calls the native sender.
            // The path file is GB2312 like the product file and names the product file by its full
            // path.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            FileStream fs = new FileStream(baseDir + "dhip.ini", FileMode.Create);//记事本文件，放在了debug目录下  
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(IP + "\t" + "3");
            sw.Flush();
            sw.Close();
            fs.Close();

            FileStream fs1 = new FileStream(baseDir + "dhpluversion.ini", FileMode.Create);//记事本文件，放在了debug目录下  
            StreamWriter sw1 = new StreamWriter(fs1);
            sw1.WriteLine("PLU_VERSION\t" + "3");
            sw1.Flush();
            sw1.Close();
            fs1.Close();

            FileStream fs2 = new FileStream(baseDir + "dhplupathname.ini", FileMode.Create);//记事本文件，放在了debug目录下  
            StreamWriter sw2 = new StreamWriter(fs2, Encoding.GetEncoding("GB2312"));
            sw2.WriteLine("_PLU_PATH_\t" + baseDir + @"data_plu_tma07.txt");
            sw2.Flush();
            sw2.Close();
            fs2.Close();


            //商品名称
            FileStream fs4 = new FileStream(baseDir + "data_plu_tma07.txt", FileMode.Create);//商品文件，放在了debug目录下  
            StreamWriter sw4 = new StreamWriter(fs4, Encoding.GetEncoding("GB2312"));
            //开始写入
            for (int i = 0; i < codeList.Count; i++)
            {
                string name = nameList[i].ToString();
                string header = "1P";
                string plu = pluList[i].ToString();
                plu = plu.PadLeft(4, '0') + "A";
                string code = codeList[i].ToString();
                code = code.PadLeft(7, '0');
                string price = priceList[i].ToString();
                price = price.PadLeft(6, '0');
                string productType = "0";
                string Reserved = "00000000000000000000000000";
                string printTimes = "00000";
                string printPos = "00";
                string picInfo = "00000000000000000000000000";
                string textline = "##" + nameList[i] + "##" + nameList[i] + "##" + nameList[i];

                // A name over 12 characters stops the whole sync with 410. Lines already written
                // stay in the file, and dhSendPluDefault is not called.
                if (name.Length > 12)
                {
                    sw4.Close();
                    fs4.Close();
                    return 410;
                }

                string content = header + plu + code + price + productType + Reserved + printTimes + printPos + picInfo + textline;
                sw4.WriteLine(content);
            }
            sw4.Flush();
            sw4.Close();
            fs4.Close();
            return dhSendPluDefault();
        }
        #endregion

        #region 钱箱
        [DllImport("Drawcash.dll")]
        static extern bool OpenDriverCash2(int code1, int code2, int code3, int code4, int code5, string printerName);

        /// <summary>
        /// 钱箱
        /// </summary>
        /// <returns></returns>
        public string openCashBox(string _printerName)
        {
            WebResult obj = new WebResult();
            try
            {
                // The five numeric values and the printer name go unchanged to the native library.
                // A false return is turned into an exception so it is logged and reported like any
                // other failure.
                bool result = OpenDriverCash2(0x1B, 0x70, 0, 0x80, 0x80, _printerName);
                if (!result) { throw new Exception("OpenDriverCash2返回false"); }
                obj.success = true;
                obj.data = 1;
            }
            catch (Exception ex)
            {
                obj.success = false;
                obj.msg = "打开钱箱失败：" + ex.Message;
                CommFun.Instance().Error("打开钱箱失败", ex);
            }
            return obj.ToJson();
        }
        #endregion

        //初始化消息客户端
        public string initMsgClient2(string IP, string UM_GID, string SM_GID, int MaxCount = 20)
        {
            WebResult res = new WebResult();
            try
            {
                // Hands the page browser and MaxCount to the MQTT client; unlike most methods
                // here, a failure is returned to the page without being logged.
                Drasavan.CSmartDevice.BLL.MqttClient_Core.ConnectMqttServer(IP, UM_GID, SM_GID, browser, MaxCount);

                res.success = true;
                res.data = 1;
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = "初始化消息客户端失败：" + ex.Message;
            }

            return res.ToJson();
        }

        //发送消息到服务器
        public string sendMsgToLot(string msg)
        {
            WebResult res = new WebResult();
            try
            {
                bool result = Drasavan.CSmartDevice.BLL.MqttClient_Core.SendMsg_TO_LOT(msg);
                // success mirrors the client's bool result, while data is 1 either way.
                res.success = result;
                res.data = 1;
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = "发送消息失败：" + ex.Message;
            }

            return res.ToJson();
        }

        /// <summary>
        /// 关闭程序
        /// </summary>
        public void fromClose()
        {
            _MainForm.SafeUi(() =>
            {
                // The disposed check runs inside the delegate, so Close is skipped for a form that
                // is already gone when the delegate executes.
                if (_MainForm == null || _MainForm.IsDisposed) { return; }
                _MainForm.Close();
            }, false);
        }
        /// <summary>
        /// 最大化
        /// </summary>
        public void fromMaximized()
        {
            _MainForm.SafeUi(() => _MainForm.fromMaximized(), true);
        }
        /// <summary>
        /// 最小化
        /// </summary>
        public void fromMinimized()
        {
            _MainForm.SafeUi(() => _MainForm.fromMinimized(), true);
        }
        /// <summary>
        /// 初始化副屏展示
        /// </summary>
        /// <param name="dataJson"></param>
        public void initSecScreen(string dataJson)
        {
            try
            {
                var data = dataJson.ToObject<Entity.SecondScreen>();
                // When SS_IsOpen is not 1, an existing secondary form is minimized rather than
                // closed, which also stops sendCartData from pushing to it.
                if (data.SS_IsOpen != 1)
                {
                    _MainForm.SafeUi(() =>
                    {
                        if (_MainForm.SecForm != null && !_MainForm.SecForm.IsDisposed)
                        {
                            _MainForm.SecForm.WindowState = FormWindowState.Minimized;
                        }
                    }, true);
                    return;
                }

                // This SafeUi overload returns whether a secondary form could be created and
                // shown. A false result, logged when fewer than two screens exist, ends the call
                // before the carousel step.
                var opened = _MainForm.SafeUi(() =>
                {
                    if (!_MainForm.EnsureSecondaryForm())
                    {
                        CommFun.Instance().Info("副屏未打开：未检测到第二块显示器（Screen.AllScreens<2）");
                        return false;
                    }

                    _MainForm.SecForm.ShowOnSecondaryScreen();
                    _MainForm.SecForm.SendDataToWeb(1, dataJson);
                    return true;
                });
                if (!opened)
                {
                    return;
                }

                var carouselJson = data.SS_DataList;
                // The carousel list is updated on a pool thread, so this call returns without
                // waiting for it. Errors there are logged inside the task because the outer catch
                // no longer applies.
                Task.Run(() =>
                {
                    try
                    {
                        if (_MainForm.SecForm != null && !_MainForm.SecForm.IsDisposed)
                        {
                            _MainForm.SecForm.UpdateUrl(carouselJson);
                        }
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Error("副屏轮播下载失败", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error(ex);
            }
        }

        /// <summary>
        /// 推送购物车到副屏
        /// </summary>
        /// <param name="dataJson"></param>
        public void sendCartData(string dataJson)
        {
            // Cart pushes use code 0, while initSecScreen sends code 1. Nothing is sent when there
            // is no live secondary form or when it is minimized.
            _MainForm.SafeUi(() =>
            {
                if (_MainForm.SecForm == null || _MainForm.SecForm.IsDisposed) { return; }
                if (_MainForm.SecForm.WindowState == FormWindowState.Minimized) { return; }
                _MainForm.SecForm.SendDataToWeb(0, dataJson);
            }, false);
        }

        /// <summary>
        /// 系统原生语音播报
        /// </summary>
        /// <param name="text">播报文字</param>
        /// <returns></returns>
        public string playVoice(string text)
        {
            var result = new WebResult();
            try
            {
                // Blank or whitespace-only text is rejected before queueing. A false from
                // PrepareAndEnqueuePlay returns failure without logging, while exceptions are
                // logged.
                if (string.IsNullOrWhiteSpace(text))
                {
                    throw new Exception("播报文字不能为空");
                }

                if (!VoiceAudioBll.Instance().PrepareAndEnqueuePlay(text))
                {
                    result.success = false;
                    result.msg = "语音齐套失败或无可播内容";
                    return result.ToJson();
                }

                result.success = true;
            }
            catch (Exception ex)
            {
                result.success = false;
                result.msg = "语音播报失败：" + ex.Message;
                CommFun.Instance().Error("playVoice 失败", ex);
            }

            return result.ToJson();
        }
    }
}
