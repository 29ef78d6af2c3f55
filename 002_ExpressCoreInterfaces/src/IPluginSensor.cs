/*
 * Read-write sensor settings and state that PluginHelper.GetSensorList hands to plugins as a list;
 * implementers must supply both accessors for each member.
 */
namespace Express_Core_Interfaces
{
    public interface IPluginSensor
    { 
        /// <summary>
        /// A long, like SensorData._SensorID, so a sensor and its messages can be matched by direct
        /// comparison.
        /// </summary>
        public long SensorID { get; set; }
        public string FirmwareVersion { get; set; }
        public double ReportInterval { get; set; }
        public double ActiveStateInterval { get; set; }
        public int TransmitIntervalLink { get; set; }
        public bool GeneralConfigDirty { get; set; }
        public int Recovery { get; set; }
        public int RetryCount { get; set; }
        public bool GeneralConfig2Dirty { get; set; }
        public int MeasurementsPerTransmission { get; set; }
        /// <summary>
        /// Thresholds and hysteresis are whole-number longs, unlike the double intervals above, so
        /// fractional values cannot be held as they are.
        /// </summary>
        public long MaximumThreshold { get; set; }
        public long MinimumThreshold { get; set; }
        public long Hysteresis { get; set; }
        public int EventDetectionCount { get; set; }
        public int EventDetectionPeriod { get; set; }
        public int EventDetectionType { get; set; }
        public int BiStable { get; set; }
        public int RearmTime { get; set; }
        public bool ProfileConfigDirty { get; set; }
        public long Calibration1 { get; set; }
        public long Calibration2 { get; set; }
        public long Calibration3 { get; set; }
        public long Calibration4 { get; set; }
        public bool ProfileConfig2Dirty { get; set; }
        public bool PendingActionControlCommand { get; set; }
        public bool DataLog { get; set; }

        public string GenerationType { get; set; }

        /// <summary>
        /// Also a long, matching SensorData._ApplicationID.
        /// </summary>
        public long ApplicationID { get; set; }
    }
}
