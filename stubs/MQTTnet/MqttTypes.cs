// Stand-in for MQTTnet's factory, builders, messages, event arguments, results and enums: only the
// members MqttClient_Core uses. The protocol itself is in MqttClient.cs.
using System;
using System.Collections.Generic;
using System.Text;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            return new MqttClient();
        }

        public MqttClientSubscribeOptionsBuilder CreateSubscribeOptionsBuilder()
        {
            return new MqttClientSubscribeOptionsBuilder();
        }
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; internal set; }

        /// <summary>The payload; its array always starts at offset 0.</summary>
        public ArraySegment<byte> PayloadSegment { get; internal set; }

        internal MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage _message = new MqttApplicationMessage { PayloadSegment = new ArraySegment<byte>(new byte[0]) };

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            _message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(string payload)
        {
            _message.PayloadSegment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(payload ?? ""));
            return this;
        }

        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level)
        {
            _message.QualityOfServiceLevel = level;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            return _message;
        }
    }

    public class MqttTopicFilterBuilder
    {
        internal string Topic { get; private set; }

        public MqttTopicFilterBuilder WithTopic(string topic)
        {
            Topic = topic;
            return this;
        }
    }
}

namespace MQTTnet.Client
{
    public class MqttClientOptions
    {
        /// <summary>
        /// ClientId defaults to an empty string in this stub, whereas MQTTnet's client options
        /// default it to a new GUID.
        /// </summary>
        internal string ClientId { get; set; } = "";
        internal string Host { get; set; }
        internal int Port { get; set; } = 1883;
        internal bool CleanSession { get; set; } = true;
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            _options.ClientId = clientId ?? "";
            return this;
        }

        public MqttClientOptionsBuilder WithTcpServer(string host, int port)
        {
            _options.Host = host;
            _options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool cleanSession)
        {
            _options.CleanSession = cleanSession;
            return this;
        }

        public MqttClientOptions Build()
        {
            return _options;
        }
    }

    /// <summary>Subscriptions are requested at QoS 0 (at most once).</summary>
    public class MqttClientSubscribeOptions
    {
        internal List<string> Topics { get; } = new List<string>();
    }

    public class MqttClientSubscribeOptionsBuilder
    {
        private readonly MqttClientSubscribeOptions _options = new MqttClientSubscribeOptions();

        public MqttClientSubscribeOptionsBuilder WithTopicFilter(Action<MqttTopicFilterBuilder> configure)
        {
            var filter = new MqttTopicFilterBuilder();
            configure(filter);
            // Only the topic string of each filter is kept; MQTTnet's builder keeps a whole
            // MqttTopicFilter, with its own quality of service.
            _options.Topics.Add(filter.Topic);
            return this;
        }

        public MqttClientSubscribeOptions Build()
        {
            return _options;
        }
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
    }

    public enum MqttClientDisconnectReason
    {
        NormalDisconnection,    // DisconnectAsync was called
        UnspecifiedError,       // the TCP connection failed or dropped
        ConnectionRefused,      // CONNACK with a non-zero return code
        KeepAliveTimeout        // nothing came from the broker for 45 seconds
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectReason Reason { get; internal set; }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public string ClientId { get; internal set; }

        public MqttApplicationMessage ApplicationMessage { get; internal set; }
    }

    /// <summary>Returned once the broker has granted every filter (a refused one throws).</summary>
    public class MqttClientSubscribeResult
    {
    }

    /// <summary>MQTT 3.1.1 acknowledgements carry no reason, so a completed publish is Success; failures throw.</summary>
    public enum MqttClientPublishReasonCode
    {
        /// <summary>
        /// Success is the only code in this stub; MQTTnet's enum also names failure codes.
        /// </summary>
        Success = 0
    }

    public class MqttClientPublishResult
    {
        public MqttClientPublishReasonCode ReasonCode { get; internal set; }
    }
}
