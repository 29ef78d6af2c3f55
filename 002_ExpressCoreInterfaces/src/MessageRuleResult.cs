/*
 * Database-mapped record of one rule evaluation: DBProp attributes bind properties to columns of
 * MessageRuleResult, and Load reads one row by primary key through the inherited generic Load.
 */
using RedefineImpossible;
using System;

namespace Express_Core_Interfaces
{
    [DBClass("MessageRuleResult")]
    public class MessageRuleResult : BaseDBObject
    {
        #region Public Properties

        /// <summary>
        /// Starts at long.MinValue, not 0, so code testing for an unsaved record must compare
        /// against that value.
        /// </summary>
        private long _MessageRuleResultID = long.MinValue;
        [DBProp("MessageRuleResultID", IsPrimaryKey = true)]
        public long MessageRuleResultID
        {
            get { return _MessageRuleResultID; }
            set { _MessageRuleResultID = value; }
        }

        private bool _DoTrigger;
        [DBProp("DoTrigger")]
        public bool DoTrigger
        {
            get { return _DoTrigger; }
            set { _DoTrigger = value; }
        }

        private string _Message = string.Empty;
        /// <summary>
        /// The column allows null and at most 2000 characters, though the field itself starts as an
        /// empty string.
        /// </summary>
        [DBProp("Message", MaxLength = 2000, AllowNull = true)]
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        /// <summary>
        /// Carries no DBProp, so unlike the properties around it this one is not bound to a column.
        /// </summary>
        public SensorData SensorMessage { get; set; }

        private DateTime _TriggerDate = DateTime.MinValue;
        [DBProp("TriggerDate")]
        public DateTime TriggerDate
        {
            get { return _TriggerDate; }
            set { _TriggerDate = value; }
        }

        #endregion

        public static MessageRuleResult Load(long id) => Load<MessageRuleResult>(id);

        public class RawDataModel
        {
            public string Description { get; set; }
            public string Data { get; set; }
        }
    }
}
