// Stand-in for the M2Mqtt library (not served): MqttClient handing on to MQTTnet.
using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// TLS version asked for on a secure connection (cast from a stored number).
    /// </summary>
    public enum MqttSslProtocols
    {
        None = 0,
        SSLv3 = 1,
        TLSv1_0 = 2,
        TLSv1_1 = 3,
        TLSv1_2 = 4
    }

    /// <summary>
    /// A synchronous MQTT 3.1.1 client over MQTTnet. On a secure connection the broker's
    /// certificate must chain to caCert when one is given (else the system store decides), and
    /// clientCert is offered as the client certificate.
    /// </summary>
    public class MqttClient
    {
        private readonly string _BrokerHostName;
        private readonly int _BrokerPort;
        private readonly bool _Secure;
        private readonly X509Certificate _CaCert;
        private readonly X509Certificate _ClientCert;
        private readonly MqttSslProtocols _SslProtocol;
        private readonly IMqttClient _Client;

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            _BrokerHostName = brokerHostName;
            _BrokerPort = brokerPort;
            _Secure = secure;
            _CaCert = caCert;
            _ClientCert = clientCert;
            _SslProtocol = sslProtocol;
            _Client = new MqttClientFactory().CreateMqttClient();
        }

        public bool IsConnected
        {
            get { return _Client.IsConnected; }
        }

        /// <summary>
        /// Connects with a clean session; returns the broker's return code (0 = accepted). A failed
        /// connection throws.
        /// </summary>
        public byte Connect(string clientId)
        {
            MqttClientOptionsBuilder builder = new MqttClientOptionsBuilder()
                .WithTcpServer(_BrokerHostName, _BrokerPort)
                .WithClientId(clientId)
                .WithProtocolVersion(MqttProtocolVersion.V311)
                .WithCleanSession(true)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(60));

            if (_Secure)
            {
                builder.WithTlsOptions(tls =>
                {
                    tls.UseTls(true);
                    tls.WithSslProtocols(ToSslProtocols(_SslProtocol));
                    if (_ClientCert != null)
                        tls.WithClientCertificatesProvider(new DefaultMqttCertificatesProvider(new X509Certificate[] { _ClientCert }));
                    if (_CaCert != null)
                        tls.WithCertificateValidationHandler(ValidateBrokerCertificate);
                });
            }

            MqttClientConnectResult result = _Client.ConnectAsync(builder.Build(), CancellationToken.None).GetAwaiter().GetResult();
            return (byte)result.ResultCode;
        }

        /// <summary>
        /// Publishes and returns the packet identifier (0 for QoS 0).
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            MqttApplicationMessage applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevel)
                .WithRetainFlag(retain)
                .Build();

            MqttClientPublishResult result = _Client.PublishAsync(applicationMessage, CancellationToken.None).GetAwaiter().GetResult();
            return result.PacketIdentifier ?? 0;
        }

        private bool ValidateBrokerCertificate(MqttClientCertificateValidationEventArgs args)
        {
            if (args.SslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            if (args.SslPolicyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors || args.Certificate == null)
                return false;

            using (var chain = new X509Chain())
            using (var root = new X509Certificate2(_CaCert))
            using (var broker = new X509Certificate2(args.Certificate))
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(root);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(broker);
            }
        }

        private static SslProtocols ToSslProtocols(MqttSslProtocols protocol)
        {
            switch (protocol)
            {
                case MqttSslProtocols.TLSv1_0:
                    return SslProtocols.Tls;
                case MqttSslProtocols.TLSv1_1:
                    return SslProtocols.Tls11;
                case MqttSslProtocols.TLSv1_2:
                    return SslProtocols.Tls12;
                default:
                    // None, SSLv3 (not offered by the runtime) and unknown values: the system's choice.
                    return SslProtocols.None;
            }
        }
    }
}
