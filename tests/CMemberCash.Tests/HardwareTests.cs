/*
 * Drives the CMonitorScale and CustomerDisplay bridge objects from page script and checks what
 * reaches fake serial devices. Each SerialDevice gives a Path the app opens as a port. The test
 * can Write bytes as if from the device or Read the bytes the app sent, and disposing the device
 * takes the port away. Most calls answer JSON with a success flag; synDataToScale answers a
 * numeric code instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>The hardware bridges the page calls: scale, receipt printer, label scale, cash drawer, pole display.</summary>
    public class HardwareTests
    {
        [Fact]
        public void GetComNameList_AnswersThePortList()
        {
            using (var app = new AppProcess().Start())
            {
                var result = Newtonsoft.Json.Linq.JObject.Parse(app.Call("CMonitorScale.getComNameList()"));
                Assert.True((bool)result["success"]);
                Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Array, result["data"].Type);
            }
        }

        [Fact]
        public void Scale_ReadingReachesThePage_ZeroIsDropped_SplitFrameWaits_BadPortFails()
        {
            using (var scale = new SerialDevice())
            using (var app = new AppProcess().Start())
            {
                // The failing init on a missing port comes first, so a later init on a working
                // port must still succeed after a failure.
                Assert.Contains("\"success\":false", app.Call("CMonitorScale.init(\"/tmp/no-such-scale\",\"9600\")"));
                Assert.Contains("\"success\":true", app.Call("CMonitorScale.init(\"" + scale.Path + "\",\"9600\")"));
                // The zero reading must produce no page call. "+ 01250" is expected as 1.25, and
                // the split frame below, "+ 02340", as 2.34.
                scale.Write("+ 0000\r\n");
                scale.Write("+ 01250\r\n");
                app.WaitFor("page: SetWeight_CSharp");
                Assert.DoesNotContain("SetWeight_CSharp(0)", app.Output);
                Assert.Contains("page: SetWeight_CSharp(1.25)", app.Output);

                // The frame is split with a 300 ms gap, so the app must wait for the "\r\n" rather
                // than report the partial "+ 0234".
                scale.Write("+ 0234");
                System.Threading.Thread.Sleep(300);
                scale.Write("0\r\n");
                Assert.Equal("page: SetWeight_CSharp(2.34)", app.WaitFor("page: SetWeight_CSharp"));
            }
        }

        [Fact]
        public void SendCommand_DeliversTheBytes_EmptyArgumentsFail_LostPrinterFails()
        {
            using (var printer = new SerialDevice())
            using (var app = new AppProcess().Start())
            {
                // In UTF-8, "小票\n" is 3 + 3 + 1 = 7 bytes, the count read back from the printer
                // side.
                Assert.Contains("\"success\":true", app.Call("CMonitorScale.sendCommand(\"" + printer.Path + "\",\"9600\",\"小票\\n\")"));
                Assert.Equal("小票\n", Encoding.UTF8.GetString(printer.Read(7)));
                // An empty command is refused with a message naming the command parameter, before
                // any port is touched.
                Assert.Contains("参数command不能为空", app.Call("CMonitorScale.sendCommand(\"" + printer.Path + "\",\"9600\",\"\")"));
                // Disposing the device removes the port mid-test; the pause gives it time to go
                // before the send that must fail.
                printer.Dispose();
                System.Threading.Thread.Sleep(300);
                Assert.Contains("\"success\":false", app.Call("CMonitorScale.sendCommand(\"" + printer.Path + "\",\"9600\",\"小票\\n\")"));
            }
        }

        [Fact]
        public void SynDataToScale_WritesGb2312PluFile_AndChecksTheLists()
        {
            using (var app = new AppProcess().Start())
            {
                // The four lists run in parallel, one entry per item. "0" means success and yields
                // one GB2312 line per item in the PLU file, with the item's name repeated at the
                // end, plus the scale IP in dhip.ini.
                Assert.Equal("0", app.Call("CMonitorScale.synDataToScale([1,2],[12,2],[\"苹果\",\"香蕉\"],[1280,350],\"大华TM-H系列\",\"127.0.0.1\")"));
                string[] plu = File.ReadAllLines(Path.Combine(app.Dir, "data_plu_tma07.txt"), Encoding.GetEncoding("GB2312"));
                Assert.Equal(2, plu.Length);
                Assert.StartsWith("1P0012A0000001001280", plu[0]);
                Assert.EndsWith("##苹果##苹果##苹果", plu[0]);
                Assert.Contains("127.0.0.1\t3", app.Read("dhip.ini"));

                // A 13-character name is refused with 410. Lists of unequal length are refused
                // with 401, whichever list is longer. A scale type other than the 大华 one still
                // answers "0".
                Assert.Equal("410", app.Call("CMonitorScale.synDataToScale([1],[1],[\"一二三四五六七八九十一二三\"],[1],\"大华TM-H系列\",\"127.0.0.1\")"));
                Assert.Equal("401", app.Call("CMonitorScale.synDataToScale([1,2],[1],[\"a\"],[1],\"大华TM-H系列\",\"127.0.0.1\")"));
                Assert.Equal("401", app.Call("CMonitorScale.synDataToScale([1],[1],[\"a\",\"b\"],[1],\"大华TM-H系列\",\"127.0.0.1\")"));
                Assert.Equal("0", app.Call("CMonitorScale.synDataToScale([1],[1],[\"a\"],[1],\"其它秤\",\"127.0.0.1\")"));
            }
        }

        [Fact]
        public void OpenCashBox_SendsTheDrawerCodes_UnknownPrinterFails()
        {
            using (var printer = new SerialDevice())
            using (var app = new AppProcess().Start())
            {
                Assert.Contains("\"success\":true", app.Call("CMonitorScale.openCashBox(\"" + printer.Path + "\")"));
                // The exact five bytes must reach the printer port; an unknown printer path fails
                // with a message naming OpenDriverCash2.
                Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x80, 0x80 }, printer.Read(5));
                Assert.Contains("OpenDriverCash2返回false", app.Call("CMonitorScale.openCashBox(\"/tmp/no-such-printer\")"));
            }
        }

        [Fact]
        public void CustomerDisplay_ShowsTheAmountWithItsLamp()
        {
            using (var pole = new SerialDevice())
            using (var app = new AppProcess().Start())
            {
                Assert.Contains("\"success\":true", app.Call("CustomerDisplay.init2(\"" + pole.Path + "\",\"2400\",\"One\",8)"));
                app.Call("CustomerDisplay.displayData(\"Total\", 12.5)");
                // The amount 12.5 reaches the display with two decimals, as "12.50", between the
                // control sequences.
                Assert.Equal("\f\u001bs2\u001bQA12.50\r", Encoding.ASCII.GetString(pole.Read(14)));
            }
        }
    }
}
