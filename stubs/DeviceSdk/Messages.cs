// Stand-in for the device SDK (not served): sensor messages, event arguments and Monnit.Datum.
using System;
using System.Collections.Generic;

namespace Monnit
{
    /// <summary>
    /// One decoded value of a reading; Data holds a number, a bool or a string.
    /// </summary>
    public class Datum
    {
        public string Description { get; set; }
        public object Data { get; set; }
    }
}

namespace Monnit.Mine
{
    /// <summary>
    /// One sensor reading as received from a gateway. MessageDate is UTC, SignalStrength the RSSI in
    /// dBm, Voltage in volts.
    /// </summary>
    public class SensorMessage
    {
        public uint SensorID { get; set; }
        public int ProfileID { get; set; }
        public DateTime MessageDate { get; set; }
        public byte State { get; set; }
        public int SignalStrength { get; set; }
        public double Voltage { get; set; }
        public List<Monnit.Datum> Data { get; set; } = new List<Monnit.Datum>();
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Linear from -100 dBm (0) to -40 dBm (100), clamped; 0 means "no RSSI" and gives 0.
        /// </summary>
        public int SignalStrengthPercent()
        {
            if (SignalStrength == 0)
                return 0;

            int percent = (int)Math.Round((SignalStrength + 100) * 100.0 / 60.0);
            if (percent < 0) return 0;
            if (percent > 100) return 100;
            return percent;
        }
    }

    /// <summary>
    /// Payload of a gateway line; it carries nothing the callers read.
    /// </summary>
    public class GatewayMessage
    {
    }

    public class SensorMessagesEventArgs : EventArgs
    {
        public List<SensorMessage> SensorMessages { get; set; }
        public uint GatewayID { get; set; }
    }

    public class GatewayMessageEventArgs : EventArgs
    {
        public GatewayMessage GatewayMessage { get; set; }
    }

    /// <summary>
    /// A command acknowledgement: SID is the sensor (or gateway) id, Data the acknowledged bytes.
    /// </summary>
    public class ActionCtrlEventArgs : EventArgs
    {
        public uint SID { get; set; }
        public byte ActionCommand { get; set; }
        public byte[] Data { get; set; }
    }

    public class HandlePersistSensorEventArgs : EventArgs
    {
        public Sensor Sensor { get; set; }
    }

    public class HandlePersistGatewayEventArgs : EventArgs
    {
        public Gateway Gateway { get; set; }
    }

    public class HandleLogExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }
}
