using System;
using System.Diagnostics;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>MQTT messages through the bridge, against the broker on 127.0.0.1:1883.</summary>
    public class MqttTests
    {
        private static Process Mosquitto(string tool, string args)
        {
            return Process.Start(new ProcessStartInfo(tool, "-h 127.0.0.1 " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        [Fact]
        public void Mqtt_StoreMessagesReachThePage_PagePublishes_NoBrokerFails()
        {
            string store = "S" + Guid.NewGuid().ToString("N");
            using (var app = new AppProcess().Start())
            {
                // No broker answers on 127.0.0.2.
                Assert.Contains("\"success\":true", app.Call("CMonitorScale.initMsgClient2(\"127.0.0.2\",\"U1\",\"" + store + "\")"));
                // The init above succeeds even with no broker; the failure only shows on send and
                // as the disconnect line in A_Info.txt.
                Assert.Contains("\"success\":false", app.Call("CMonitorScale.sendMsgToLot(\"lost\")"));
                app.WaitForFile("A_Info.txt", "[MQTT]:MqttClient连接断开");

                Assert.Contains("\"success\":true", app.Call("CMonitorScale.initMsgClient2(\"127.0.0.1\",\"U1\",\"" + store + "\")"));
                app.WaitForFile("A_Info.txt", "[MQTT]:MqttClient连接成功");
                string received = null;
                // The publish is repeated up to ten times, waiting up to 1 each time, because a
                // single publish can arrive before the client has subscribed and would then be
                // lost.
                for (int i = 0; i < 10 && received == null; i++)
                {
                    Mosquitto("mosquitto_pub", "-t /mqtt/message/get/" + store + " -m \"{\\\"a\\\":1}\"").WaitForExit();
                    try
                    {
                        received = app.WaitFor("page: ReceivedMsg_CSharp", 1);
                    }
                    catch (TimeoutException)
                    {
                    }
                }
                Assert.Equal("page: ReceivedMsg_CSharp(\"{\\\"a\\\":1}\")", received);

                // With -C 1 the subscriber exits after one message and with -W 20 it gives up
                // after 20 seconds; the 500 ms sleep lets it subscribe before the page publishes.
                using (var sub = Mosquitto("mosquitto_sub", "-t /mqtt/message/sent/Client/V7 -C 1 -W 20"))
                {
                    System.Threading.Thread.Sleep(500);
                    Assert.Contains("\"success\":true", app.Call("CMonitorScale.sendMsgToLot(\"hello\")"));
                    Assert.Equal("hello", sub.StandardOutput.ReadLine());
                }
                // The disconnect handler hands the client a task to await, never null.
                Assert.DoesNotContain("event handler failed", app.ErrorOutput);
            }
        }
    }
}
