// Stand-in for the device SDK (not served): MineServer, a plain TCP listener reading one JSON object per line from each gateway.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BaseApplication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Monnit.Mine
{
    /// <summary>
    /// Accepts gateway connections on a TCP port. Each connection sends one JSON object per line:
    /// "readings" (sensor messages), "gateway" (a gateway message) or "ack" (a command
    /// acknowledgement); the server raises the matching event and writes "command" lines back.
    /// Devices are fetched through IDataAccess and handed back through PersistSensor and
    /// PersistGateway. Handler exceptions and bad lines are reported through LogException.
    /// </summary>
    public class MineServer
    {
        private readonly IPAddress _Address;
        private readonly int _Port;
        private readonly IDataAccess _DataAccess;
        private readonly object _Lock = new object();
        private readonly List<GatewayConnection> _Connections = new List<GatewayConnection>();
        private readonly Dictionary<uint, GatewayConnection> _SensorRoutes = new Dictionary<uint, GatewayConnection>();
        private TcpListener _Listener;

        /// <summary>
        /// The protocol argument is neither stored nor used, so this stub always listens on TCP
        /// whatever value is passed, whereas the device SDK's MineServer uses it to choose the
        /// protocol it listens with.
        /// </summary>
        public MineServer(eMineListenerProtocol protocol, IPAddress address, int port, IDataAccess dataAccess)
        {
            _Address = address;
            _Port = port;
            _DataAccess = dataAccess;
        }

        /// <summary>
        /// When false, "ack" lines are read and dropped.
        /// </summary>
        public bool ProcessActionCommandResponses { get; set; }

        public event EventHandler<HandleLogExceptionEventArgs> LogException;
        public event EventHandler<HandlePersistGatewayEventArgs> PersistGateway;
        public event EventHandler<HandlePersistSensorEventArgs> PersistSensor;
        public event EventHandler<SensorMessagesEventArgs> SensorMessage;
        public event EventHandler<GatewayMessageEventArgs> GatewayMessage;
        public event EventHandler<ActionCtrlEventArgs> ActionCommandResponse;

        /// <summary>
        /// Binds the port (a failure throws here) and accepts connections on a background thread.
        /// </summary>
        public void StartServer()
        {
            var listener = new TcpListener(_Address, _Port);
            listener.Start();
            lock (_Lock)
            {
                _Listener = listener;
            }

            var thread = new Thread(() => AcceptLoop(listener));
            thread.IsBackground = true;
            thread.Name = "MineServer accept";
            thread.Start();
        }

        /// <summary>
        /// Stops listening and closes every gateway connection.
        /// </summary>
        public void StopServer()
        {
            List<GatewayConnection> connections;
            lock (_Lock)
            {
                if (_Listener != null)
                    _Listener.Stop();
                _Listener = null;
                connections = _Connections.ToList();
                _Connections.Clear();
                _SensorRoutes.Clear();
            }

            foreach (var connection in connections)
                connection.Close();
        }

        /// <summary>
        /// Writes the frame as a "command" line to the gateway that last reported the sensor, or to
        /// every connected gateway when that one is unknown or gone. With no gateway connected the
        /// frame is not sent now; the sensor's pending frames go out when it next reports.
        /// </summary>
        public void EnqueueCommand(uint sensorID, byte[] commandFrame, bool isUrgent)
        {
            List<GatewayConnection> targets;
            lock (_Lock)
            {
                GatewayConnection route;
                if (_SensorRoutes.TryGetValue(sensorID, out route) && _Connections.Contains(route))
                    targets = new List<GatewayConnection> { route };
                else
                    targets = _Connections.ToList();
            }

            foreach (var connection in targets)
                SendCommand(connection, sensorID, commandFrame, isUrgent);
        }

        #region Connections

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    lock (_Lock)
                    {
                        if (_Listener != listener)
                            return;
                    }
                    ReportException(ex, "MineServer.AcceptLoop");
                    Thread.Sleep(100);
                    continue;
                }

                var connection = new GatewayConnection(client);
                lock (_Lock)
                {
                    if (_Listener != listener)
                    {
                        connection.Close();
                        return;
                    }
                    _Connections.Add(connection);
                }

                var thread = new Thread(() => ReadLoop(connection));
                thread.IsBackground = true;
                thread.Name = "MineServer gateway";
                thread.Start();
            }
        }

        private void ReadLoop(GatewayConnection connection)
        {
            try
            {
                string line;
                while ((line = connection.Reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;

                    try
                    {
                        HandleLine(connection, line);
                    }
                    catch (Exception ex)
                    {
                        ReportException(ex, "MineServer.HandleLine | Line: " + line);
                    }
                }
            }
            catch (IOException)
            {
                // The gateway went away.
            }
            catch (ObjectDisposedException)
            {
                // Closed by StopServer.
            }
            finally
            {
                lock (_Lock)
                {
                    _Connections.Remove(connection);
                    foreach (var sensorID in _SensorRoutes.Where(r => r.Value == connection).Select(r => r.Key).ToList())
                        _SensorRoutes.Remove(sensorID);
                }
                connection.Close();
            }
        }

        private void SendCommand(GatewayConnection connection, uint sensorID, byte[] frame, bool isUrgent)
        {
            var line = new JObject();
            line["type"] = "command";
            line["sensorID"] = sensorID;
            line["urgent"] = isUrgent;
            line["frame"] = Convert.ToHexString(frame);

            try
            {
                connection.WriteLine(line.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                ReportException(ex, "MineServer.SendCommand | SensorID: " + sensorID);
            }
        }

        #endregion

        #region Lines

        private void HandleLine(GatewayConnection connection, string line)
        {
            JObject obj;
            using (var reader = new JsonTextReader(new StringReader(line)))
            {
                // Dates and date-like strings stay text; message dates are parsed below.
                reader.DateParseHandling = DateParseHandling.None;
                obj = JObject.Load(reader);
            }

            string type = (string)Field(obj, "type");
            switch (type)
            {
                case "readings":
                    HandleReadings(connection, obj);
                    break;
                case "gateway":
                    HandleGateway(obj);
                    break;
                case "ack":
                    HandleAck(obj);
                    break;
                default:
                    throw new FormatException("Unknown line type: " + type);
            }
        }

        private void HandleReadings(GatewayConnection connection, JObject obj)
        {
            uint gatewayID = Required(obj, "gatewayID").Value<uint>();
            var messages = new List<SensorMessage>();
            JArray items = Field(obj, "messages") as JArray;
            if (items != null)
            {
                foreach (JToken item in items)
                    messages.Add(ParseSensorMessage((JObject)item));
            }

            lock (_Lock)
            {
                foreach (var message in messages)
                    _SensorRoutes[message.SensorID] = connection;
            }

            Gateway gateway = FindGateway(gatewayID);
            var sensors = new List<Sensor>();
            foreach (uint sensorID in messages.Select(m => m.SensorID).Distinct())
            {
                Sensor sensor = FindSensor(sensorID);
                if (sensor == null)
                    continue;

                SendPendingCommands(connection, sensorID, sensor);
                sensors.Add(sensor);
            }

            Raise(SensorMessage, new SensorMessagesEventArgs { SensorMessages = messages, GatewayID = gatewayID }, "SensorMessage");

            foreach (var sensor in sensors)
                Raise(PersistSensor, new HandlePersistSensorEventArgs { Sensor = sensor }, "PersistSensor");

            if (gateway != null)
                Raise(PersistGateway, new HandlePersistGatewayEventArgs { Gateway = gateway }, "PersistGateway");
        }

        private void HandleGateway(JObject obj)
        {
            uint gatewayID = Required(obj, "gatewayID").Value<uint>();
            Gateway gateway = FindGateway(gatewayID);

            Raise(GatewayMessage, new GatewayMessageEventArgs { GatewayMessage = new Monnit.Mine.GatewayMessage() }, "GatewayMessage");

            if (gateway != null)
                Raise(PersistGateway, new HandlePersistGatewayEventArgs { Gateway = gateway }, "PersistGateway");
        }

        private void HandleAck(JObject obj)
        {
            var args = new ActionCtrlEventArgs();
            args.SID = Required(obj, "sid").Value<uint>();
            JToken command = Field(obj, "command");
            args.ActionCommand = command == null ? (byte)0 : command.Value<byte>();
            JArray data = Field(obj, "data") as JArray;
            args.Data = data == null ? new byte[0] : data.Select(d => d.Value<byte>()).ToArray();

            if (ProcessActionCommandResponses)
                Raise(ActionCommandResponse, args, "ActionCommandResponse");
        }

        /// <summary>
        /// Writes the sensor's queued frames (each distinct frame once) and empties its queue.
        /// </summary>
        private void SendPendingCommands(GatewayConnection connection, uint sensorID, Sensor sensor)
        {
            var frames = new List<byte[]>();
            foreach (byte[] frame in sensor.ActionControlCommands)
            {
                if (frame != null && !frames.Any(f => f.SequenceEqual(frame)))
                    frames.Add(frame);
            }

            bool isUrgent = sensor.ActionControlCommandIsUrgent;
            sensor.ActionControlCommands.Clear();
            sensor.ActionControlCommandIsUrgent = false;

            foreach (byte[] frame in frames)
                SendCommand(connection, sensorID, frame, isUrgent);
        }

        private static Monnit.Mine.SensorMessage ParseSensorMessage(JObject obj)
        {
            var message = new Monnit.Mine.SensorMessage();
            message.SensorID = Required(obj, "sensorID").Value<uint>();
            message.ProfileID = Optional<int>(obj, "profileID");
            message.State = Optional<byte>(obj, "state");
            message.SignalStrength = Optional<int>(obj, "signalStrength");
            message.Voltage = Optional<double>(obj, "voltage");
            message.IsAuthenticated = Optional<bool>(obj, "isAuthenticated");

            string date = (string)Field(obj, "date");
            if (String.IsNullOrEmpty(date))
                message.MessageDate = DateTime.UtcNow;
            else
                message.MessageDate = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

            message.Data = new List<Monnit.Datum>();
            JArray data = Field(obj, "data") as JArray;
            if (data != null)
            {
                foreach (JToken token in data)
                {
                    JObject item = (JObject)token;
                    JValue value = Field(item, "Data") as JValue;
                    if (value == null || value.Value == null)
                        throw new FormatException("A datum of sensor " + message.SensorID + " has no Data.");

                    message.Data.Add(new Monnit.Datum
                    {
                        Description = (string)Field(item, "Description") ?? String.Empty,
                        Data = value.Value
                    });
                }
            }

            return message;
        }

        private static JToken Field(JObject obj, string name)
        {
            JToken token = obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return token;
        }

        private static JToken Required(JObject obj, string name)
        {
            JToken token = Field(obj, name);
            if (token == null)
                throw new FormatException("Missing field: " + name);
            return token;
        }

        private static T Optional<T>(JObject obj, string name)
        {
            JToken token = Field(obj, name);
            return token == null ? default(T) : token.Value<T>();
        }

        #endregion

        #region Events and lookups

        private Gateway FindGateway(uint gatewayID)
        {
            try
            {
                return _DataAccess.FindGateway(gatewayID);
            }
            catch (Exception ex)
            {
                ReportException(ex, "MineServer.FindGateway | GatewayID: " + gatewayID);
                return null;
            }
        }

        private Sensor FindSensor(uint sensorID)
        {
            try
            {
                return _DataAccess.FindSensor(sensorID);
            }
            catch (Exception ex)
            {
                ReportException(ex, "MineServer.FindSensor | SensorID: " + sensorID);
                return null;
            }
        }

        /// <summary>
        /// Calls each subscriber in turn; what one throws is reported and the next still runs.
        /// </summary>
        private void Raise<T>(EventHandler<T> handlers, T args, string eventName)
        {
            if (handlers == null)
                return;

            foreach (EventHandler<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    ReportException(ex, "MineServer." + eventName + " handler");
                }
            }
        }

        /// <summary>
        /// Raises LogException (when subscribed) and hands the exception to IDataAccess.LogException.
        /// </summary>
        private void ReportException(Exception exception, string location)
        {
            EventHandler<HandleLogExceptionEventArgs> handlers = LogException;
            if (handlers != null)
            {
                foreach (EventHandler<HandleLogExceptionEventArgs> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(this, new HandleLogExceptionEventArgs { Exception = exception });
                    }
                    catch
                    {
                    }
                }
            }

            try
            {
                if (_DataAccess != null)
                    _DataAccess.LogException(exception, location);
            }
            catch
            {
            }
        }

        #endregion

        /// <summary>
        /// One connected gateway; writes are serialised.
        /// </summary>
        private class GatewayConnection
        {
            private readonly TcpClient _Client;
            private readonly StreamWriter _Writer;
            private readonly object _WriteLock = new object();

            public GatewayConnection(TcpClient client)
            {
                _Client = client;
                NetworkStream stream = client.GetStream();
                Reader = new StreamReader(stream, new UTF8Encoding(false));
                _Writer = new StreamWriter(stream, new UTF8Encoding(false));
                _Writer.NewLine = "\n";
            }

            public StreamReader Reader { get; private set; }

            public void WriteLine(string line)
            {
                lock (_WriteLock)
                {
                    _Writer.WriteLine(line);
                    _Writer.Flush();
                }
            }

            public void Close()
            {
                try
                {
                    _Client.Close();
                }
                catch
                {
                }
            }
        }
    }
}
