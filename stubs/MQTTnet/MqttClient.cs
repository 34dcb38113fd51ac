// Stand-in for MQTTnet's IMqttClient and its client: MQTT 3.1.1 over TCP with CONNECT/CONNACK,
// SUBSCRIBE/SUBACK, PUBLISH at QoS 0 and 1 (with PUBACK both ways), PINGREQ every 15 seconds and
// DISCONNECT; raises Connected, Disconnected and message-received events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    public interface IMqttClient
    {
        bool IsConnected { get; }

        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken);
        Task DisconnectAsync();
        Task ReconnectAsync();
        Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken);
        Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage message, CancellationToken cancellationToken);
    }

    internal class MqttClient : IMqttClient
    {
        private const int KeepAliveSeconds = 60;
        private const int PingMilliseconds = 15000;
        private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(45);

        private readonly object _lock = new object();
        private readonly Dictionary<ushort, TaskCompletionSource<byte[]>> _pending = new Dictionary<ushort, TaskCompletionSource<byte[]>>();
        private MqttClientOptions _options;
        private TcpClient _tcp;         // set only while connected (after CONNACK)
        private NetworkStream _stream;
        private Timer _pingTimer;
        private bool _connecting;
        private ushort _lastId;
        private DateTime _lastReceived;

        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        public bool IsConnected
        {
            get { lock (_lock) return _tcp != null; }
        }

        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            lock (_lock)
            {
                if (_tcp != null || _connecting)
                {
                    throw new InvalidOperationException("The client is already connected or connecting.");
                }
                _connecting = true;
            }
            _options = options;
            var tcp = new TcpClient();
            var reason = MqttClientDisconnectReason.UnspecifiedError;
            try
            {
                byte[] ack;
                // The token only bounds the connect itself: closing the socket ends a pending step.
                using (cancellationToken.Register(() => tcp.Close()))
                {
                    await tcp.ConnectAsync(options.Host, options.Port).ConfigureAwait(false);
                    var body = new List<byte>();
                    AddString(body, "MQTT");
                    body.Add(4);                                        // protocol level 3.1.1
                    body.Add((byte)(options.CleanSession ? 0x02 : 0));  // connect flags
                    // The keep-alive sent in CONNECT is fixed at 60 seconds, and no user name,
                    // password or will is written. MQTTnet takes these from the client options.
                    AddShort(body, KeepAliveSeconds);
                    AddString(body, options.ClientId);
                    byte[] connect = Frame(0x10, body);
                    tcp.GetStream().Write(connect, 0, connect.Length);
                    ack = await ReadPacket(tcp.GetStream()).ConfigureAwait(false);
                }
                if (ack[0] != 0x20 || ack.Length < 3)
                {
                    throw new IOException("The broker did not answer CONNECT with CONNACK.");
                }
                if (ack[2] != 0)
                {
                    reason = MqttClientDisconnectReason.ConnectionRefused;
                    // A refusal throws IOException in this stub; MQTTnet throws
                    // MqttConnectingFailedException, which carries the connect result.
                    throw new IOException("The broker refused the connection (return code " + ack[2] + ").");
                }
                lock (_lock)
                {
                    _tcp = tcp;
                    _stream = tcp.GetStream();
                    _lastReceived = DateTime.UtcNow;
                    _pingTimer = new Timer(KeepAlive, tcp, PingMilliseconds, PingMilliseconds);
                    _connecting = false;
                }
            }
            catch (Exception)
            {
                lock (_lock)
                {
                    _connecting = false;
                }
                tcp.Close();
                await Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs { Reason = reason }).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Connecting was cancelled.", cancellationToken);
                }
                throw;
            }
            // The reader runs before Connected is raised, so handlers may subscribe and await SUBACK.
            _ = ReadLoop(tcp, tcp.GetStream());
            await Raise(ConnectedAsync, new MqttClientConnectedEventArgs()).ConfigureAwait(false);
        }

        /// <summary>Connects again with the last options (10 second limit).</summary>
        public Task ReconnectAsync()
        {
            return ConnectAsync(_options, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        }

        /// <summary>Sends DISCONNECT and raises Disconnected (NormalDisconnection); does nothing when not connected.</summary>
        public Task DisconnectAsync()
        {
            TcpClient tcp;
            lock (_lock)
            {
                tcp = _tcp;
            }
            return Close(tcp, MqttClientDisconnectReason.NormalDisconnection, new byte[] { 0xE0, 0 });
        }

        public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken)
        {
            ushort id = NextId();
            var body = new List<byte>();
            AddShort(body, id);
            foreach (string topic in options.Topics)
            {
                AddString(body, topic);
                // Every topic is subscribed at QoS 0; MQTTnet subscribes each topic filter at the
                // QoS it was given.
                body.Add((byte)MqttQualityOfServiceLevel.AtMostOnce);
            }
            byte[] ack = await Request(Frame(0x82, body), id, cancellationToken).ConfigureAwait(false);
            for (int i = 3; i < ack.Length; i++)
            {
                if (ack[i] == 0x80)
                {
                    // A refused topic throws in this stub. MQTTnet's SubscribeAsync reports each
                    // topic's result code in the returned result, which is empty here.
                    throw new IOException("The broker refused the subscription to " + options.Topics[i - 3] + ".");
                }
            }
            return new MqttClientSubscribeResult();
        }

        /// <summary>QoS 0 completes once written, QoS 1 when the PUBACK arrives; throws when not connected.</summary>
        public async Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage message, CancellationToken cancellationToken)
        {
            int qos = (int)message.QualityOfServiceLevel;
            if (qos > 1)
            {
                // QoS 2 is refused in this stub, while MQTTnet publishes at QoS 2 with the PUBREC,
                // PUBREL and PUBCOMP exchange.
                throw new NotSupportedException("This client publishes at QoS 0 and 1 only.");
            }
            ushort id = qos == 1 ? NextId() : (ushort)0;
            var body = new List<byte>();
            AddString(body, message.Topic);
            if (qos == 1)
            {
                AddShort(body, id);
            }
            body.AddRange(message.PayloadSegment);
            byte[] frame = Frame(0x30 | qos << 1, body);
            if (qos == 0)
            {
                Send(frame);
            }
            else
            {
                await Request(frame, id, cancellationToken).ConfigureAwait(false);
            }
            return new MqttClientPublishResult { ReasonCode = MqttClientPublishReasonCode.Success };
        }

        private async Task ReadLoop(TcpClient tcp, NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    byte[] packet = await ReadPacket(stream).ConfigureAwait(false);
                    _lastReceived = DateTime.UtcNow;
                    int type = packet[0] >> 4;
                    if (type == 3)
                    {
                        await OnPublish(packet).ConfigureAwait(false);
                    }
                    else if (type == 4 || type == 9)    // PUBACK, SUBACK
                    {
                        TaskCompletionSource<byte[]> waiter;
                        lock (_lock)
                        {
                            _pending.TryGetValue((ushort)(packet[1] << 8 | packet[2]), out waiter);
                        }
                        waiter?.TrySetResult(packet);
                    }
                }
            }
            catch (Exception)
            {
                // The connection ended; Close ignores it when DisconnectAsync closed it already.
            }
            await Close(tcp, MqttClientDisconnectReason.UnspecifiedError, null).ConfigureAwait(false);
        }

        private async Task OnPublish(byte[] packet)
        {
            // An incoming QoS 2 message is handed on but never answered with PUBREC, unlike
            // MQTTnet, which completes the QoS 2 exchange.
            int qos = (packet[0] >> 1) & 3;
            int topicLength = packet[1] << 8 | packet[2];
            int pos = 3 + topicLength;
            ushort id = 0;
            if (qos > 0)
            {
                id = (ushort)(packet[pos] << 8 | packet[pos + 1]);
                pos += 2;
            }
            var payload = new byte[packet.Length - pos];
            Array.Copy(packet, pos, payload, 0, payload.Length);
            var message = new MqttApplicationMessage
            {
                Topic = Encoding.UTF8.GetString(packet, 3, topicLength),
                PayloadSegment = new ArraySegment<byte>(payload),
                QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos
            };
            await Raise(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs { ClientId = _options.ClientId, ApplicationMessage = message }).ConfigureAwait(false);
            if (qos == 1)
            {
                Send(new byte[] { 0x40, 2, (byte)(id >> 8), (byte)id });
            }
        }

        private void KeepAlive(object state)
        {
            var tcp = (TcpClient)state;
            if (DateTime.UtcNow - _lastReceived > SilenceLimit)
            {
                Close(tcp, MqttClientDisconnectReason.KeepAliveTimeout, null);
                return;
            }
            try
            {
                Send(new byte[] { 0xC0, 0 });   // PINGREQ
            }
            catch (Exception)
            {
                Close(tcp, MqttClientDisconnectReason.UnspecifiedError, null);
            }
        }

        /// <summary>Ends the connection tcp once: writes lastPacket, fails waiting requests, raises Disconnected.</summary>
        private Task Close(TcpClient tcp, MqttClientDisconnectReason reason, byte[] lastPacket)
        {
            List<TaskCompletionSource<byte[]>> waiters;
            lock (_lock)
            {
                if (tcp == null || _tcp != tcp)
                {
                    return Task.CompletedTask;
                }
                _tcp = null;
                _stream = null;
                _pingTimer.Dispose();
                waiters = new List<TaskCompletionSource<byte[]>>(_pending.Values);
                _pending.Clear();
            }
            try
            {
                if (lastPacket != null)
                {
                    tcp.GetStream().Write(lastPacket, 0, lastPacket.Length);
                }
            }
            catch (Exception)
            {
                // The connection is gone anyway.
            }
            tcp.Close();
            foreach (var waiter in waiters)
            {
                waiter.TrySetException(new IOException("The connection to the broker was closed."));
            }
            return Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs { Reason = reason });
        }

        private async Task<byte[]> Request(byte[] frame, ushort id, CancellationToken cancellationToken)
        {
            var waiter = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                if (_tcp == null)
                {
                    throw new InvalidOperationException("The client is not connected.");
                }
                _pending[id] = waiter;
            }
            try
            {
                using (cancellationToken.Register(() => waiter.TrySetCanceled()))
                {
                    Send(frame);
                    return await waiter.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                lock (_lock)
                {
                    _pending.Remove(id);
                }
            }
        }

        private void Send(byte[] frame)
        {
            lock (_lock)
            {
                if (_stream == null)
                {
                    // Sending without a connection throws InvalidOperationException in this stub;
                    // MQTTnet throws its own MqttClientNotConnectedException.
                    throw new InvalidOperationException("The client is not connected.");
                }
                _stream.Write(frame, 0, frame.Length);
            }
        }

        private ushort NextId()
        {
            lock (_lock)
            {
                _lastId = (ushort)(_lastId == ushort.MaxValue ? 1 : _lastId + 1);
                return _lastId;
            }
        }

        /// <summary>Calls each handler in turn and awaits its task, as the library does; a failure, a null task among them, is only reported.</summary>
        private static async Task Raise<T>(Func<T, Task> handlers, T args)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try
                {
                    await handler(args).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("mqtt: event handler failed: " + ex.Message);
                }
            }
        }

        /// <summary>Reads one packet: element 0 is the fixed header byte, the rest its body.</summary>
        private static async Task<byte[]> ReadPacket(Stream stream)
        {
            var one = new byte[1];
            await ReadExactly(stream, one, 0, 1).ConfigureAwait(false);
            byte header = one[0];
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                await ReadExactly(stream, one, 0, 1).ConfigureAwait(false);
                length |= (one[0] & 0x7F) << shift;
                if ((one[0] & 0x80) == 0)
                {
                    break;
                }
            }
            var packet = new byte[length + 1];
            packet[0] = header;
            await ReadExactly(stream, packet, 1, length).ConfigureAwait(false);
            return packet;
        }

        private static async Task ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = await stream.ReadAsync(buffer, offset, count).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new EndOfStreamException("The broker closed the connection.");
                }
                offset += read;
                count -= read;
            }
        }

        private static byte[] Frame(int header, List<byte> body)
        {
            var frame = new List<byte> { (byte)header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                frame.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            }
            while (length > 0);
            frame.AddRange(body);
            return frame.ToArray();
        }

        private static void AddShort(List<byte> body, int value)
        {
            body.Add((byte)(value >> 8));
            body.Add((byte)value);
        }

        private static void AddString(List<byte> body, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            AddShort(body, bytes.Length);
            body.AddRange(bytes);
        }
    }
}
