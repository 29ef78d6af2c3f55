/*
 * Runs the Mine TCP server on port 3000 that talks to gateways and sensors, and turns its events
 * into stored records. startServer refuses to start past the sensor limit, then checks for a local
 * gateway. It wires Mine events to this class and to the plugin helper, then blocks, polling
 * isRunning every 100 ms until it turns false. Each sensor message batch is handled on its own
 * thread: saved as DataMessage rows, passed to the rules engine, optionally pushed to external
 * subscriptions and appended to daily CSV files per sensor.
 */
using Express_Core.Models;
using Express_Core.Models.CustomModels;
using Monnit;
using Monnit.Mine;
using Newtonsoft.Json;
using RedefineImpossible;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Sensor = Express_Core.Models.Sensor;
using Gateway = Express_Core.Models.Gateway;
using GatewayMessage = Express_Core.Models.GatewayMessage;
using DataMessage = Express_Core.Models.DataMessage;

namespace Express_Core
{
    public static class GatewayServer
    {
        /// <summary>
        /// Set by startServer; shutDownServer and RegisterActionCommand need it set before they are
        /// called.
        /// </summary>
        private static MineServer _Server;

        /// <summary>
        /// startServer's wait loop ends when this becomes false, which then stops the server.
        /// </summary>
        public static bool isRunning = true;
        public static bool localGatewayActive = false;
        private static bool pushExternal = false;
        /// <summary>
        /// Batches are processed on separate threads, so this lock makes SaveToCSV calls run one at
        /// a time.
        /// </summary>
        private static readonly object csvLock = new object();


        private static List<MqttDefaultsModel> _defaultsList = null;
        /// <summary>
        /// Fetched once over the socket. The reply must contain "MqttDefaultsModel is "; tabs and
        /// line breaks and that marker are removed, and the rest is parsed as a JSON list. Without
        /// the marker the field stays null, and the next access asks again.
        /// </summary>
        public static List<MqttDefaultsModel> defaultsList
        {
            get
            {
                if (_defaultsList == null)
                {
                    var ReturnString = ExpressUtil.SendSocketMessage("get MqttDefaultsModel");
                    if (ReturnString.Contains("MqttDefaultsModel is "))
                    {
                        ReturnString = Regex.Replace(ReturnString, @"\t|\n|\r", "");
                        ReturnString = ReturnString.Replace("MqttDefaultsModel is ", "");

                        _defaultsList = JsonConvert.DeserializeObject<List<MqttDefaultsModel>>(ReturnString);
                    }
                }

                return _defaultsList;
            }
        }

        public static void startServer()
        {
            // Counts every stored sensor. Start is refused only when the count exceeds the limit,
            // so with a limit of 100, 100 sensors start and 101 do not.
            if (Sensor.LoadAll().Count > ExpressUtil.MaxSensors())
            {
                string Message = "Failed to start service. " + ExpressUtil.MaxSensors() + " sensor limit reached";
                Extensions.Log(new Exception(Message));
                Console.WriteLine(Message);
                return;
            }

            string localIP = "";
            try
            {
                localIP = getLocalIP();
            }
            catch
            {
                localIP = "192.168.110.250";
            }

            // Check if the local gateway is set
            checkForLocalGateway();

            try
            {
                // This is used by Mine to lookup information it needs that is provided by this class.
                IDataAccess DataAccess = new ExternalDataAccess();

                // Create Monnit MineServer that will communicate with gateways and sensors.
                _Server = new MineServer(BaseApplication.eMineListenerProtocol.Tcp, IPAddress.Any, 3000, DataAccess);
                _Server.ProcessActionCommandResponses = true;

                // Each event goes to this class's handler first and then to the plugin helper's,
                // in subscription order. ActionCommandResponse has only this class's handler.
                _Server.LogException += Handle_LogException;
                _Server.PersistGateway += Handle_PersistGateway;
                _Server.PersistSensor += Handle_PersistSensor;
                _Server.SensorMessage += Handle_SensorMessage;
                _Server.GatewayMessage += Handle_GatewayMessage;
                _Server.ActionCommandResponse += Handle_ActionCommandResponse;

                _Server.LogException += Express_Core_Interfaces.PluginHelper.Instance.Handle_LogException;
                _Server.PersistGateway += Express_Core_Interfaces.PluginHelper.Instance.Handle_PersistGateway;
                _Server.PersistSensor += Express_Core_Interfaces.PluginHelper.Instance.Handle_PersistSensor;
                _Server.SensorMessage += Express_Core_Interfaces.PluginHelper.Instance.Handle_SensorMessage;
                _Server.GatewayMessage += Express_Core_Interfaces.PluginHelper.Instance.Handle_GatewayMessage;

                _Server.StartServer();

                Console.WriteLine("Mine Started");

                // Blocks the calling thread for the life of the server.
                while (isRunning)
                {
                    Thread.Sleep(100);
                }

                // Reached only after the loop ends. If setup throws, the catch prints the message
                // and shutDownServer is not called.
                shutDownServer();
            }
            catch (Exception ex)
            {
                // Catch all exceptions and write message out to alert user there was a problem.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Asks the local service for "getstatus". A reply starting with "Failed:" ends the method
        /// quietly. A reply containing "LocalGateway" sets the flag even before parsing. A parse
        /// error is caught and logged.
        /// </summary>
        private static void checkForLocalGateway()
        {
            try
            {
                var ReturnString = ExpressUtil.SendSocketMessage("getstatus");

                if (ReturnString.StartsWith("Failed:"))
                {
                    return;
                }

                if (ReturnString.Contains("LocalGateway"))
                {
                    localGatewayActive = true;
                }

                var localGatewayActiveModel = new LocalGatewayActiveModel();
                localGatewayActiveModel = JsonConvert.DeserializeObject<LocalGatewayActiveModel>(ReturnString);

                long gatewayID = 0;
                gatewayID = localGatewayActiveModel.LocalGateway;

                if (gatewayID > 0)
                {
                    localGatewayActive = true;

                    // A positive gateway ID is stored under LocalGatewayID on every check,
                    // overwriting any earlier value.
                    var data = ConfigData.Find("LocalGatewayID");
                    data.Value = gatewayID.ToString();
                    data.Save();

                    var gateway = Gateway.Load(gatewayID);

                    if (gateway == null)
                    {
                        // A gateway with no stored row is looked up using its ID and computed
                        // check digit, and is inserted only if the lookup returns one.
                        var checkDigit = ExpressUtil.CheckDigit(gatewayID);
                        gateway = ExpressUtil.LookUpGateway(gateway, gatewayID, checkDigit);
                        if (gateway != null)
                        {
                            gateway.ForceInsert();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("GatewayServer.checkForLocalGateway Failed | Message: ");
            }
        }

        public static void shutDownServer()
        {
            Console.WriteLine("Server Stopping");
            // Throws if startServer never created the server.
            _Server.StopServer();
        }

        #region Server Event Handles

        private static void Handle_SensorMessage(object sender, SensorMessagesEventArgs e)
        {
            // https://stackoverflow.com/questions/40724273/sendasync-deadlock
            new Thread(() => { ProcessMessages(e); }).Start();
        }

        private static void ProcessMessages(SensorMessagesEventArgs e)
        {
            var dataMessages = new List<DataMessage>();
            var rulesList = new List<Express_Core_Interfaces.SensorData>();
            foreach (var msg in e.SensorMessages)
            {
                // Each message has its own try, so one bad message does not stop the rest of the
                // batch. Messages from unknown sensors are logged and skipped.
                try
                {
                    var sensor = Sensor.Load(msg.SensorID);

                    if (sensor == null)
                    {
                        new Exception("Unknown Sensor: " + msg.SensorID).Log();

                        continue;
                    }

                    DataMessage dataMessage = new DataMessage(msg, e.GatewayID, sensor);
                    dataMessage.Save();
                    dataMessages.Add(dataMessage);
                }
                catch (Exception ex)
                {
                    ex.Log("GatewayServer.Handle_SensorMessage new Datamessage Failed | Message: ");
                }
            }

            // Rule input is built only from messages that were saved. ProcessRule is called even
            // when the list is empty.
            foreach(var dm in dataMessages)
            {
                rulesList.Add(RulesEngine.DataMessageToSensorData(dm));
            }

            RulesEngine.ProcessRule(rulesList);

            if (pushExternal && dataMessages.Count > 0)
            {
                CheckExternalDataSubscription(dataMessages);
            }

            // The archive flag is read through ConfigData on every batch, so changing it takes
            // effect without a restart.
            if (ConfigData.FindValue("CSVArchiveEnabled").ToBool() && dataMessages.Count > 0)
            {
                SaveToCSV(dataMessages);
            }
        }

        /// <summary>
        /// Saves the messages in the CSV
        /// </summary>
        /// <param name="list"></param>
        public static void SaveToCSV(List<DataMessage> list)
        {
            // This cache lasts one call and avoids reloading the same sensor for each of its
            // messages in the batch.
            var sensorCache = new Dictionary<long,Sensor>();
            // Batches run on their own threads; one at a time keeps the header check, creation and
            // appends of a file from interleaving.
            lock (csvLock)
            foreach(var dataMessage in list)
            {
                try
                {
                    if (dataMessage == null)
                    {
                        continue;
                    }
                    // Builds one file per sensor per local day, for example sensor 1234 with a
                    // short date shaped M/d/yyyy gives 1234_M_d_yyyy.csv under CSVArchivePath.
                    string filePath = ConfigData.FindValue("CSVArchivePath") + "/" + dataMessage.SensorID.ToString() + "_" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".csv";

                    if (!File.Exists(filePath))
                    {
                        // The header is written only when the file is created, so later batches on
                        // the same day only append.
                        using (FileStream fs = File.Create(filePath))
                        {
                            Byte[] title = new UTF8Encoding(true).GetBytes(DataMessage.ToCSVHeaderString());
                            fs.Write(title, 0, title.Length);
                        }
                    }

                    Sensor dataSensor;
                    if (!sensorCache.ContainsKey(dataMessage.SensorID))
                    {
                        dataSensor = Sensor.Load(dataMessage.SensorID);
                        sensorCache.Add(dataMessage.SensorID, dataSensor);
                    }
                    else
                    {
                        dataSensor = sensorCache[dataMessage.SensorID];
                    }


                    // Appends one line per message. Any error is printed to the console and the
                    // loop moves to the next message.
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("{0}", dataMessage.ToCSVString(dataSensor));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void Handle_GatewayMessage(object sender, GatewayMessageEventArgs e)
        {
            // Every gateway message is saved with no catch here, so a save error goes back to the
            // Mine event.
            var gatewayMessage = new GatewayMessage(e.GatewayMessage);
            gatewayMessage.Save();
        }

        private static void Handle_ActionCommandResponse(object sender, ActionCtrlEventArgs e)
        {
            // e.SID is tried as a sensor ID first and then as a gateway ID; if it matches neither,
            // nothing changes.
            var sensor = Sensor.Load(e.SID);

            if(sensor != null)
            {
                ClearPendingActionControlCommand(sensor, e.ActionCommand, e.Data);
            }
            else
            {
                var gateway = Gateway.Load(e.SID);

                if(gateway != null)
                {
                    // For a gateway the pending flag is cleared directly, without looking at any
                    // pending command rows.
                    gateway.MineGateway.PendingActionControlCommand = false;
                    gateway.Save();
                }
            }
        }

        /// <summary>
        /// Gets the IP of the local computer
        /// </summary>
        /// <returns></returns>
        public static string getLocalIP()
        {
            var host = "";

            try
            {
                IPHostEntry localHost = Dns.GetHostEntry(Dns.GetHostName());

                // Each IPv4 address overwrites the previous one, so the last one in the list wins.
                // The result is empty if there is none or the lookup fails.
                foreach (IPAddress localIP in localHost.AddressList)
                {
                    if (localIP.AddressFamily == AddressFamily.InterNetwork)
                        host = localIP.ToString();
                }
            }
            catch (Exception ex)
            {
                ex.Log("GatewayServer.getLocalIP failed.");
            }

            return host;
        }

        private static void Handle_PersistSensor(object sender, HandlePersistSensorEventArgs e)
        {
            try
            {
                // Converts Mine's sensor into a stored Sensor and saves it; failures are logged
                // with the sensor ID.
                var dataSensor = Sensor.Create(e.Sensor);
                dataSensor.Save();
            }
            catch (Exception ex)
            {
                ex.Log("GatewayServer.Handle_PersistSensor failed | SensorID: " + e.Sensor.SensorID);
            }
        }

        private static void Handle_PersistGateway(object sender, HandlePersistGatewayEventArgs e)
        {
            try
            {
                var gateway = Gateway.Create(e.Gateway);
                gateway.Save();
            }
            catch (Exception ex)
            {
                ex.Log("GatewayServer.Handle_PersistGateway failed | GatewayID: " + e.Gateway.GatewayID);
            }
        }

        private static void Handle_LogException(object sender, HandleLogExceptionEventArgs e)
        {
            var exception = new Exception(String.Format("Exception - {0}", e.Exception.Message));
        }
        #endregion
        #region External Push Delegates

        public static void CheckExternalDataSubscription(List<DataMessage> dataMessages)
        {
            // Only active subscriptions are used, and each one records the whole batch.
            List<ExternalDataSubscription> subscriptions = ExternalDataSubscription.LoadActive();
            if (subscriptions.Count > 0)
            {
                try
                {
                    foreach (ExternalDataSubscription eds in subscriptions)
                    {
                        var message = eds.Record(dataMessages);

                        // An immediate send happens only when the record call returns a message
                        // and the immediate-attempt flag is set. Only the mqttaws and mqttazure
                        // verbs send here; other verbs are only recorded.
                        if (message != null && ExternalDataSubscription.FirstExternalSubscriptionAttemptImmediate)
                        {
                            switch (eds.verb)
                            {
                                case "mqttaws":
                                case "mqttazure":
                                    eds.SendMQTT(message);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ExternalDataSubscription.LogExternalSubscriptionAsException)
                    {
                        ex.Log("GatewayServer.CheckExternalDataSubscription(DataMessages): ");
                    }
                }

            }
        }
        #endregion

        #region Send Action Control Command
        public static void RegisterActionCommand(long sensorID, byte[] commandFrame, bool isUrgent)
        {
            Console.WriteLine("RegisterCommand Command");
            // The sensor ID is converted to uint for Mine, and the call needs a running server.
            _Server.EnqueueCommand(sensorID.ToUInt(), commandFrame, isUrgent);
        }
        #endregion

        #region Clear Pending Action Command
        /// <summary>
        /// Application IDs 12 and 13 delete only the pending commands whose QueueID equals the
        /// first reply byte, or 0 when the reply is empty. Other applications delete all pending
        /// commands. With 3 pending and one match, qSize ends at 2 and the flag stays set.
        /// </summary>
        public static void ClearPendingActionControlCommand(Sensor sensor, int actionCommand, byte[] data)
        {
            var pendingCommands = PendingCommand.LoadBySensorID(sensor.SensorID);

            int qSize = pendingCommands.Count;

            switch (sensor.ApplicationID)
            {
                case 12:
                case 13:
                {

                    int QueueID = 0;
                    if (data.Length != 0) QueueID = data[0];

                    foreach (var cmd in pendingCommands)
                    {
                        if (cmd.QueueID == QueueID)
                        {
                            cmd.Delete();
                            qSize--;
                        }
                    }

                    break;
                }
                default:
                {

                    foreach (var cmd in pendingCommands)
                    {
                        cmd.Delete();
                        qSize--;
                    }

                    break;
                }
            }

            // The sensor's pending flag is cleared and saved only when no counted commands remain.
            if(qSize <= 0)
            {
                sensor.PendingActionControlCommand = false;
                sensor.Save();
            }
        }

        /// <summary>
        /// Deletes the stored command, then removes every in-memory frame whose bytes equal it. The
        /// sensor itself is not saved here.
        /// </summary>
        public static void ClearCommand(Sensor sensor, PendingCommand pendingCommand)
        {
            pendingCommand.Delete();

            // Walking backwards keeps RemoveAt from shifting items that have not been checked yet.
            for (int i = sensor.MineSensor.ActionControlCommands.Count - 1; i >= 0; i--)
            {
                if (StructuralComparisons.StructuralEqualityComparer.Equals(sensor.MineSensor.ActionControlCommands[i], pendingCommand.CommandFrame))
                {
                    sensor.MineSensor.ActionControlCommands.RemoveAt(i);
                }
            }
        }
        #endregion
    }
}
