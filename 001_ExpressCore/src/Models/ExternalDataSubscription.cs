using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RedefineImpossible;

namespace Express_Core.Models
{
    /// <summary>
    /// An outside endpoint that receives readings as they arrive. The program stores no subscriptions,
    /// so LoadActive finds none; GatewayServer asks for them only when its external push is on.
    /// </summary>
    public class ExternalDataSubscription
    {
        public string verb { get; set; }
        public string EndPoint { get; set; }
        public int Port { get; set; }
        public string ClientID { get; set; }
        public string Topic { get; set; }
        public byte[] Certificate { get; set; }
        public string CertificatePassword { get; set; }
        public byte[] RootCertificate { get; set; }
        public int SslProtocol { get; set; }

        public static bool FirstExternalSubscriptionAttemptImmediate
        {
            get { return ConfigData.AppSettings("FirstExternalSubscriptionAttemptImmediate", "True").ToBool(); }
        }

        public static bool LogExternalSubscriptionAsException
        {
            get { return ConfigData.AppSettings("LogExternalSubscriptionAsException", "False").ToBool(); }
        }

        public static List<ExternalDataSubscription> LoadActive()
        {
            return new List<ExternalDataSubscription>();
        }

        /// <summary>
        /// The readings to send, as one JSON document; null when there is nothing to send.
        /// </summary>
        public string Record(List<DataMessage> dataMessages)
        {
            if (dataMessages == null || dataMessages.Count == 0)
                return null;
            return JsonConvert.SerializeObject(dataMessages.Select(dm => new { dm.SensorID, dm.MessageDate, dm.Data, dm.CalculatedData, dm.Battery, dm.SignalStrength }));
        }

        public void SendMQTT(string message)
        {
            DataPushMQTT.mqttInstance.SendMessage(message, EndPoint, Port, ClientID, Topic, Certificate, CertificatePassword, RootCertificate, SslProtocol);
        }
    }
}
