/*
 * Plain record of one sensor reading, passed to IMessageRule.ProcessRule and kept on
 * MessageRuleResult.SensorMessage.
 */
using System;

namespace Express_Core_Interfaces
{
    public class SensorData
    {
        public long _SensorID { get; set; }
        public DateTime _MessageDate { get; set; }
        public DateTime _InsertDate { get; set; }
        public int _State { get; set; }
        public int _SignalStrength { get; set; }
        public int _LinkQuality { get; set; }
        public int _Battery { get; set; }
        /// <summary>
        /// String members default to null, unlike MessageRuleResult.Message, which starts empty.
        /// </summary>
        public string _Data { get; set; }
        public long _SensorDisplayID { get; set; }
        public Guid _DataMessageGUID { get; set; }
        public string _CalculatedData { get; set; }
        public double _Voltage { get; set; }
        public bool _MeetsNotificationRequirement { get; set; }
        public long _GatewayID { get; set; }
        public bool _HasNote { get; set; }
        public long _ApplicationID { get; set; }
        /// <summary>
        /// A long with no underscore, held alongside _SensorID; the code here does not relate the
        /// two.
        /// </summary>
        public long Sensor { get; set; }
    }
}
