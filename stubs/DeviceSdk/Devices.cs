// Stand-in for the device SDK (not served): device objects and the data-access contract of Monnit.Mine.
using System;
using System.Collections.Generic;
using BaseApplication;

namespace Monnit.Mine
{
    /// <summary>
    /// Marks a sensor object that an application's SensorEdit method can change.
    /// </summary>
    public interface ISensor
    {
    }

    /// <summary>
    /// Lookups the server makes while it handles gateway traffic.
    /// </summary>
    public interface IDataAccess
    {
        Gateway FindGateway(uint gatewayID);
        Gateway FindGatewayBySensorID(uint sensorID);
        Sensor FindSensor(uint sensorID);
        List<Sensor> FindSensorsByGateway(uint gatewayID);
        void LogException(Exception ex, string location);
    }

    /// <summary>
    /// Plain sensor settings. The link interval, retry count and recovery start at int.MinValue
    /// ("not set").
    /// </summary>
    public class Sensor
    {
        private readonly List<byte[]> _ActionControlCommands = new List<byte[]>();

        /// <summary>
        /// Only the id and the application are kept; the two placeholder strings are not stored, so
        /// FirmwareVersion and GenerationType start empty.
        /// </summary>
        public Sensor(long sensorID, eSensorApplication application, string placeholder1, string placeholder2)
        {
            SensorID = sensorID;
            Application = application;
        }

        public long SensorID { get; set; }
        public eSensorApplication Application { get; set; }
        public double ReportInterval { get; set; }
        public double ActiveStateInterval { get; set; }
        public byte[] SensorPrint { get; set; }
        public bool PendingActionControlCommand { get; set; }
        public bool GeneralConfigDirty { get; set; }
        public bool GeneralConfig2Dirty { get; set; }
        public int TransmitIntervalLink { get; set; } = int.MinValue;
        public int RetryCount { get; set; } = int.MinValue;
        public int Recovery { get; set; } = int.MinValue;
        public bool ProfileConfigDirty { get; set; }
        public bool ProfileConfig2Dirty { get; set; }
        public int MeasurementsPerTransmission { get; set; }
        public long Hysteresis { get; set; }
        public long MinimumThreshold { get; set; }
        public long MaximumThreshold { get; set; }
        public long Calibration1 { get; set; }
        public long Calibration2 { get; set; }
        public long Calibration3 { get; set; }
        public long Calibration4 { get; set; }
        public int EventDetectionType { get; set; }
        public int EventDetectionPeriod { get; set; }
        public int EventDetectionCount { get; set; }
        public int RearmTime { get; set; }
        public int BiStable { get; set; }
        public string FirmwareVersion { get; set; }
        public string GenerationType { get; set; }

        /// <summary>
        /// Frames waiting to go to the sensor; MineServer writes them to the gateway when the sensor
        /// reports and then empties the list.
        /// </summary>
        public List<byte[]> ActionControlCommands
        {
            get { return _ActionControlCommands; }
        }

        public bool ActionControlCommandIsUrgent { get; set; }
    }

    /// <summary>
    /// Plain gateway settings. ReportInterval starts at double.MinValue ("never set").
    /// </summary>
    public class Gateway
    {
        /// <summary>
        /// The two placeholder strings are not stored; the firmware versions and network settings
        /// start empty.
        /// </summary>
        public Gateway(uint gatewayID, eGatewayType gatewayType, string placeholder1, string placeholder2, string serverHostAddress, int port)
        {
            GatewayID = gatewayID;
            GatewayType = gatewayType;
            ServerHostAddress = serverHostAddress;
            Port = port;
        }

        public uint GatewayID { get; set; }
        public eGatewayType GatewayType { get; set; }
        public string RadioFirmwareVersion { get; set; }
        public string GatewayFirmwareVersion { get; set; }
        public double ReportInterval { get; set; } = double.MinValue;
        public double PollInterval { get; set; }
        public string ServerHostAddress { get; set; }
        public int Port { get; set; }
        public string GatewayIP { get; set; }
        public string GatewaySubnet { get; set; }
        public string DefaultRouterIP { get; set; }
        public string GatewayDNS { get; set; }
        public string SecondaryDNS { get; set; }
        public ushort AutoConfigTime { get; set; }
        public bool IsDirty { get; set; }
        public bool SendResetNetworkRequest { get; set; }
        public bool ObserveAware { get; set; }
        public double NetworkListInterval { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public byte[] EncryptionKey { get; set; }
        public byte[] EncryptionIV { get; set; }
        public double SingleQueueExpiration { get; set; }
        public bool PendingActionControlCommand { get; set; }
    }
}
