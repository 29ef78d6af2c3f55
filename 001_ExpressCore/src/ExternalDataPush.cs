/*
 * Publishes messages to an MQTT broker over TLS through one shared client. DataPushMQTT is a
 * lazily created singleton. Both SendMessage overloads reuse its client while it stays connected
 * and otherwise build a new one from a client PFX (with an optional password) and a root
 * certificate. One overload takes file paths and the other takes byte arrays. Messages are UTF-8
 * encoded and published with QoS 1 and no retain flag. Connect and publish errors are logged and
 * not rethrown.
 */
using System;
using System.Text;
using Express_Core.Models;
using Express_Core.Models.CustomModels;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace Express_Core
{
    public sealed class DataPushMQTT
    {
        /// <summary>
        /// This lock guards only the creation of the instance, not the later use of mqttClient.
        /// </summary>
        static readonly object padlock = new object();
        static DataPushMQTT _mqttInstance = null;
        /// <summary>
        /// The client is shared by every caller of the singleton and is replaced whenever a send
        /// finds it missing or disconnected.
        /// </summary>
        MqttClient mqttClient;

        /// <summary>
        /// The constructor is private, so the only instance comes from mqttInstance.
        /// </summary>
        DataPushMQTT()
        {
            
        }

        public static DataPushMQTT mqttInstance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both passed the outer check from creating two instances.
                if (_mqttInstance == null)
                {
                    lock (padlock)
                    {
                        if(_mqttInstance == null)
                        {
                            _mqttInstance = new DataPushMQTT();
                        }
                    }
                }
                return _mqttInstance;
            }
        }

        public void SendMessage(string message, string endPoint, int brokerPort, string clientID, string topic, string pfxPath, string pfxPassword, string rootPath, int sslProtocol)
        {
            try
            {
                // Certificates are read and a client is built only when there is no client or it
                // has disconnected. While connected, the endpoint, port, certificates and clientID
                // of later calls are ignored.
                if (mqttClient == null || !mqttClient.IsConnected)
                {
                    // File.ReadAllBytes throws if pfxPath is missing, and that lands in the outer
                    // catch as a connect error.
                    byte[] pfxBytes = File.ReadAllBytes(pfxPath);

                    X509Certificate2 newCert;

                    if (!String.IsNullOrEmpty(pfxPassword))
                    {

                        newCert = new X509Certificate2(pfxBytes, pfxPassword);
                    }
                    else
                    {
                        newCert = new X509Certificate2(pfxBytes);
                    }
                    var caCert = X509Certificate.CreateFromSignedFile(rootPath);

                    // The boolean turns TLS on, and the integer sslProtocol is cast directly to
                    // MqttSslProtocols, so it must hold a value of that enum.
                    mqttClient = new MqttClient(endPoint, brokerPort, true, caCert, newCert, (MqttSslProtocols)sslProtocol);

                    mqttClient.Connect(clientID);
                }

                // In this overload, a client that is still not connected skips the publish without
                // logging. The byte-array overload throws instead, so that case is logged.
                if (mqttClient.IsConnected)
                {
                    try
                    {
                        byte[] msg = Encoding.UTF8.GetBytes(message);

                        // QoS 1 means the broker may receive a message more than once. A publish
                        // failure is logged.
                        mqttClient.Publish(topic, msg, MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE, false);
                    }
                    catch (Exception ex)
                    {
                        ex.Log("ExternalDataPush.MQTTPublish |  Error Publishing! Message: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("ExternalDataPush.MQTTConnect |  Error Connecting! Message: " + ex.Message);
            }
        }

        public void SendMessage(string message, string endPoint, int brokerPort, string clientID, string topic, byte[] pfxFile, string pfxPassword, byte[] rootFile, int sslProtocol)
        {
            // Empty certificates are created up front so the finally block always has objects to
            // dispose, even when no connection is attempted.
            X509Certificate2 pfx = new X509Certificate2();
            X509Certificate rootCert = new X509Certificate();

            try
            {
                if (mqttClient == null || !mqttClient.IsConnected)
                {

                    if (!String.IsNullOrEmpty(pfxPassword))
                    {
                        pfx = new X509Certificate2(pfxFile, pfxPassword);
                    }
                    else
                    {
                        pfx = new X509Certificate2(pfxFile);
                    }

                    // The root certificate is built from the raw bytes in rootFile, not from a
                    // signed file as in the path overload.
                    rootCert = new X509Certificate(rootFile);

                    mqttClient = new MqttClient(endPoint, brokerPort, true, rootCert, pfx, (MqttSslProtocols)sslProtocol);

                    mqttClient.Connect(clientID);
                }

                if (mqttClient.IsConnected)
                {
                    try
                    {
                        byte[] msg = Encoding.UTF8.GetBytes(message);

                        mqttClient.Publish(topic, msg, MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE, false);
                    }
                    catch (Exception ex)
                    {
                        ex.Log("ExternalDataPush.MQTTPublish |  Error Publishing! Message: " + ex.Message);
                    }
                }
                else
                {
                    // The exception is thrown inside the outer try, so it is logged as a connect
                    // error and does not reach the caller.
                    throw new Exception("Could not connect to Mqtt Client.");
                }
            }
            catch (Exception ex)
            {
                ex.Log("ExternalDataPush.MQTTConnect |  Error Connecting! Message: " + ex.Message);
            }
            finally
            {
                // Runs after every call, whether the certificates were newly built or are still
                // the empty ones from the start of the method.
                pfx.Dispose();
                rootCert.Dispose();
            }
        }
    }

    /// <summary>
    /// Has no members beyond an empty public constructor.
    /// </summary>
    public class ExternalDataPush
    {
        public ExternalDataPush()
        {
        }
    }
}
