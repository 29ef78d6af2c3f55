using RedefineImpossible;
using System;

namespace Express_Core.Models
{
    /// <summary>
    /// Record of a message a gateway sent about itself; the payload carries nothing that is kept,
    /// so the row records when it arrived.
    /// </summary>
    [DBClass("GatewayMessage")]
    public class GatewayMessage : BaseDBObject
    {
        private long _GatewayMessageID = long.MinValue;
        private DateTime _ReceivedDate = DateTime.UtcNow;

        public GatewayMessage()
        {
        }

        public GatewayMessage(Monnit.Mine.GatewayMessage message)
        {
            ReceivedDate = DateTime.UtcNow;
        }

        [DBProp("GatewayMessageID", IsPrimaryKey = true)]
        public long GatewayMessageID
        {
            get { return _GatewayMessageID; }
            set { _GatewayMessageID = value; }
        }

        /// <summary>
        /// UTC time the message was received.
        /// </summary>
        [DBProp("ReceivedDate", AllowNull = false)]
        public DateTime ReceivedDate
        {
            get { return _ReceivedDate; }
            set { _ReceivedDate = value; }
        }
    }
}
