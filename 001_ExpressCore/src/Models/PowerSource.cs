using RedefineImpossible;
using System;

namespace Express_Core.Models
{
    /// <summary>
    /// A kind of power supply and the voltage range it runs over, used to turn a reported voltage
    /// into a charge percentage.
    /// </summary>
    [DBClass("PowerSource")]
    public class PowerSource : BaseDBObject
    {
        private long _PowerSourceID = long.MinValue;
        private string _Name = string.Empty;
        private double _MinimumVoltage = 0;
        private double _MaximumVoltage = 0;

        [DBProp("PowerSourceID", IsPrimaryKey = true)]
        public long PowerSourceID
        {
            get { return _PowerSourceID; }
            set { _PowerSourceID = value; }
        }

        [DBProp("Name", MaxLength = 255)]
        public string Name
        {
            get { return _Name; }
            set { _Name = value ?? string.Empty; }
        }

        /// <summary>
        /// The voltage at which the source counts as empty (0 percent).
        /// </summary>
        [DBProp("MinimumVoltage", AllowNull = false)]
        public double MinimumVoltage
        {
            get { return _MinimumVoltage; }
            set { _MinimumVoltage = value; }
        }

        /// <summary>
        /// The voltage at which the source counts as full (100 percent).
        /// </summary>
        [DBProp("MaximumVoltage", AllowNull = false)]
        public double MaximumVoltage
        {
            get { return _MaximumVoltage; }
            set { _MaximumVoltage = value; }
        }

        /// <summary>
        /// Null when no row has the ID.
        /// </summary>
        public static PowerSource Load(long id)
        {
            return Load<PowerSource>(id);
        }

        /// <summary>
        /// Linear between MinimumVoltage (0) and MaximumVoltage (100), clamped to 0..100. A range
        /// that is empty gives 100 at or above its maximum, else 0.
        /// </summary>
        public double Percent(double voltage)
        {
            if (MaximumVoltage <= MinimumVoltage)
                return voltage >= MaximumVoltage ? 100 : 0;

            double percent = (voltage - MinimumVoltage) / (MaximumVoltage - MinimumVoltage) * 100;
            return Math.Max(0, Math.Min(100, percent));
        }
    }
}
