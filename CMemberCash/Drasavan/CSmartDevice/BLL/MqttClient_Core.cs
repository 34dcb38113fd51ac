/*
 * Connects one shared MQTT client to a broker, hands every received message to a Chromium page,
 * and publishes outgoing messages. ConnectMqttServer stores the connection values in static
 * fields, creates the client and hooks its three handlers on first use, then starts connecting.
 * When the link comes up, MqttClient_Connected subscribes to a topic built from the stored SM_GID,
 * and each incoming payload is passed to the page's ReceivedMsg_CSharp function.
 * MqttClient_Disconnected counts disconnects that follow each other closely and schedules a
 * delayed reconnect until that count passes the stored limit. SendMsg_TO_LOT publishes on a fixed
 * topic and blocks until the publish completes.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using CefSharp;
using CMemberCash;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace Drasavan.CSmartDevice.BLL
{
    public class MqttClient_Core
    {
        /// <summary>
        /// Prefix of the subscribed topic; the stored SM_GID is appended at subscribe time, so an
        /// id of "S1" gives "/mqtt/message/get/S1".
        /// </summary>
        private static string _Topic_Get = "/mqtt/message/get/";
        /// <summary>
        /// Fixed topic used by SendMsg_TO_LOT; no id is appended to it.
        /// </summary>
        private static string _Topic_Sent_Client_V7 = "/mqtt/message/sent/Client/V7";

        /// <summary>
        /// Single client shared by all the static methods; it is created on the first
        /// ConnectMqttServer call and reused afterwards.
        /// </summary>
        private static IMqttClient mqttClient = null;
        private static string _IP = "";
        private static string _SM_GID = "";
        private static string _UM_GID = "";

        private static int _MaxCount = 20;
        private static CefSharp.WinForms.ChromiumWebBrowser _browser = null;

        /// <summary>
        /// reconCount counts disconnects that each came within 18 seconds of the one before,
        /// lastDiscon holds the time of the previous one, and ReconnectTime is the wait in
        /// milliseconds before a reconnect.
        /// </summary>
        private static int reconCount = 0;
        private static DateTime lastDiscon = DateTime.Now;
        private static int ReconnectTime = 10000;

        #region 连接消息服务器

        /// <summary>
        /// 手动连接消息服务器
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="UM_GID"></param>
        /// <param name="SM_GID"></param>
        /// <param name="browser"></param>
        /// <param name="MaxCount"></param>
        public static void ConnectMqttServer(string IP, string UM_GID, string SM_GID, CefSharp.WinForms.ChromiumWebBrowser browser, int MaxCount)
        {
            try
            {
                // These fields are set before connecting because the handlers read them later: the
                // subscription uses _SM_GID and incoming messages go to _browser.
                _MaxCount = MaxCount;

                _IP = IP;
                _UM_GID = UM_GID;
                _SM_GID = SM_GID;
                _browser = browser;

                // The handlers are attached only when the client is created, so calling this
                // method again does not attach them twice.
                if (mqttClient == null)
                {
                    var factory = new MqttFactory();
                    mqttClient = factory.CreateMqttClient();

                    mqttClient.ConnectedAsync += MqttClient_Connected;
                    mqttClient.DisconnectedAsync += MqttClient_Disconnected;
                    mqttClient.ApplicationMessageReceivedAsync += MqttClient_ApplicationMessageReceived;
                }

                if (!mqttClient.IsConnected)
                {
                    // UM_GID becomes the client id, the port is always 1883, and the session is
                    // not kept between connections.
                    var options = new MqttClientOptionsBuilder()
                    .WithClientId(UM_GID)
                    .WithTcpServer(IP, 1883)
                    .WithCleanSession(true)
                    .Build();
                    // The token cancels the connect attempt after 8 seconds.
                    var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                    // The method returns without waiting for the connection; the subscription
                    // follows later in MqttClient_Connected.
                    mqttClient.ConnectAsync(options, cancellationTokenSource.Token);
                }
                else
                {
                    CommFun.Instance().Info("[MQTT]:MqttClient本来已连接");
                }


            }
            catch (Exception ex)
            {
                CommFun.Instance().Error(ex);
            }
        }

        public static System.Threading.Tasks.Task MqttClient_Connected(MqttClientConnectedEventArgs e)
        {
            try
            {
                CommFun.Instance().Info("[MQTT]:MqttClient连接成功");

                // The subscribe task is returned so the client waits on it as part of this
                // handler.
                return MqttClient_SubscribeTopic();//订阅主题
            }
            catch (Exception ex)
            {
                CommFun.Instance().Info("[MQTT]:方法MqttClient_Connected失败:" + ex.GetAllMessage());
                // If subscribing fails, the link is dropped instead of staying connected without a
                // subscription.
                return mqttClient.DisconnectAsync();
            }
        }

        public async static System.Threading.Tasks.Task MqttClient_ApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {

            await System.Threading.Tasks.Task.Run(() =>
            {
                // The payload is decoded as UTF-8 text.
                string payload = Encoding.UTF8.GetString(e.ApplicationMessage.PayloadSegment.Array, 0, e.ApplicationMessage.PayloadSegment.Count);

                try
                {
                    CommFun.Instance().Info("[MQTT]:MqttClient收到消息：" + payload);

                    // CefSharp calls the page's global ReceivedMsg_CSharp function with the
                    // payload as a string argument.
                    _browser.ExecuteScriptAsync("ReceivedMsg_CSharp", payload);
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Error(ex);
                }


            });
        }


        public static System.Threading.Tasks.Task MqttClient_Disconnected(MqttClientDisconnectedEventArgs e)
        {
            try
            {
                mqttClient.DisconnectAsync();

                DateTime now = DateTime.Now;

                // Example: disconnects at t=0 s and t=15 s raise the count to 1; a further one at
                // t=40 s resets it to 0.
                if (now <= lastDiscon.AddSeconds(18))
                {//18秒内连续重连1次
                    reconCount = reconCount + 1;
                }
                else
                {
                    reconCount = 0;
                }
                lastDiscon = now;

                // With the default limit of 20, retrying stops at the 21st disconnect in an
                // unbroken chain of short gaps.
                if (reconCount > _MaxCount)
                {
                    CommFun.Instance().Info(String.Format("[MQTT]:MqttClient连接断开，连续重连{0}次失败不再重新连接。",
                         reconCount));

                    return System.Threading.Tasks.Task.CompletedTask;
                }

                if (e != null)
                {
                    // The reason is compared by its enum name, and a normal disconnection is not
                    // retried.
                    if (e.Reason.ToString() == "NormalDisconnection")
                    {
                        CommFun.Instance().Info("[MQTT]:MqttClient连接断开，正常断开不再重新连接。断开原因：" + e.Reason.ToString());

                        return System.Threading.Tasks.Task.CompletedTask;
                    }
                }

                CommFun.Instance().Info(String.Format("[MQTT]:MqttClient连接断开，{0}毫秒后尝试重新连接。断开原因：{1}",
                    ReconnectTime, e.Reason));


                // The reconnect waits on a pool thread, so this handler returns at once.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        System.Threading.Thread.Sleep(ReconnectTime);

                        CommFun.Instance().Info(String.Format("[MQTT]:MqttClient开始重新连接:{0}", reconCount));

                        mqttClient.ReconnectAsync();
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Info("[MQTT]:MqttClient开始重新连接失败:" + ex.GetAllMessage());
                    }
                });

                return System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Info("[MQTT]:方法MqttClient_Disconnected失败:" + ex.GetAllMessage());

                return System.Threading.Tasks.Task.CompletedTask;
            }
        }


        private static System.Threading.Tasks.Task<MqttClientSubscribeResult> MqttClient_SubscribeTopic()
        {
            // The topic filter is built from the stored _SM_GID.
            var mqttSubscribeOptions = new MqttFactory().CreateSubscribeOptionsBuilder().WithTopicFilter(f => { f.WithTopic(_Topic_Get + _SM_GID); }).Build();
            return mqttClient.SubscribeAsync(mqttSubscribeOptions, System.Threading.CancellationToken.None);
        }
        #endregion 连接消息服务器

        #region 发送消息

        /// <summary>
        /// 发布消息
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool SendMsg_TO_LOT(string msg)
        {
            try
            {
                var applicationMessage = new MqttApplicationMessageBuilder()
                       .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                       .WithTopic(_Topic_Sent_Client_V7)
                       .WithPayload(msg)
                       .Build();

                // .Result blocks the caller until the publish, sent at QoS 1, completes.
                var result = mqttClient.PublishAsync(applicationMessage, System.Threading.CancellationToken.None).Result;
                // A non-success reason code is logged and thrown, and the catch rethrows it, so
                // the caller gets either true or an exception and never false.
                if (result.ReasonCode == MqttClientPublishReasonCode.Success)
                {
                    return true;
                }
                else
                {
                    string exMsg = "发布消息失败。主题：" + _Topic_Sent_Client_V7 + ",内容：" + msg + ",失败原因" + result.ReasonCode.ToString();
                    CommFun.Instance().Info(exMsg);
                    throw new Exception(exMsg);
                }
            }
            catch
            {
                throw;
            }
        }


        #endregion 发送消息
    }
}
