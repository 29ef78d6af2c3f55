/*
 * Maps RuleActionResult rows, keyed by SensorID, that record a notification and whether it was
 * delivered and acknowledged. Two nested query classes run MySQL statements against the
 * SentToDeviceID column. One cancels every undelivered row for a device, and the other loads the
 * rows still waiting for it. Each nested class runs its query in its constructor, and the public
 * static methods only construct it and return its Result.
 */
using RedefineImpossible;
using System;
using System.Collections.Generic;

namespace Express_Core
{
    [DBClass("RuleActionResult")]
    public class RuleActionResult : BaseDBObject
    {
        [DBProp("SensorID", IsPrimaryKey = true, AllowNull = false)]
        public long SensorID { get; set; } = long.MinValue;

        private bool _Delivered = false;
        [DBProp("Delivered")]
        public bool Delivered
        {
            get { return _Delivered; }
            set { _Delivered = value; }
        }

        private string _Status = String.Empty;
        [DBProp("Status", MaxLength = 255, AllowNull = true)]
        public string Status
        {
            get { return _Status; }
            set { _Status = value; }
        }

        private DateTime _NotificationDate = DateTime.MinValue;
        [DBProp("NotificationDate", AllowNull = false)]
        public DateTime NotificationDate
        {
            get { return _NotificationDate; }
            set { _NotificationDate = value; }
        }

        private DateTime _AcknowledgedDate = DateTime.MinValue;
        [DBProp("AcknowledgedDate", AllowNull = false)]
        public DateTime AcknowledgedDate
        {
            get { return _AcknowledgedDate; }
            set { _AcknowledgedDate = value; }
        }

        /// <summary>
        /// Marks every undelivered row for the device, including rows whose Delivered is NULL, as
        /// delivered with status 'Cancelled', so they drop out of the pending query below.
        /// </summary>
        [DBMethod("RuleActionResult_ClearMessagesBySentToDeviceID")]
        [DBMethodBody(DBMS.MySQL, @"UPDATE RuleActionResult SET Delivered = 1, Status = 'Cancelled' WHERE SentToDeviceID = @SensorID AND (Delivered IS NULL OR Delivered = 0);")]
        internal class RuleActionResult_ClearMessagesBySentToDeviceID : BaseDBMethod
        {
            [DBMethodParam("SensorID", typeof(long))]
            public long SensorID { get; private set; }

            public bool Result { get; private set; }

            public RuleActionResult_ClearMessagesBySentToDeviceID(long sensorID)
            {
                // Any exception from Execute becomes a false Result instead of reaching the
                // caller.
                try
                {
                    SensorID = sensorID;
                    Execute();

                    Result = true;
                }
                catch
                {
                    Result = false;
                }
            }
        }

        /// <summary>
        /// Marks the message for the device as sent to remove the message from the pending list
        /// </summary>
        /// <param name="deviceID">The unique identifier for the Sensor</param>
        /// <returns>True if the method completed successfully; False if an exception was thrown</returns>
        public static bool ClearMessagesBySentToDeviceID(long deviceID)
        {
            return new RuleActionResult_ClearMessagesBySentToDeviceID(deviceID).Result;
        }

        /// <summary>
        /// Returns rows that are neither delivered nor acknowledged. Rows whose Delivered is NULL
        /// do not satisfy Delivered = 0 in SQL, so unlike in the clearing query they are not
        /// returned.
        /// </summary>
        [DBMethodBody(DBMS.MySQL, @"SELECT * FROM RuleActionResult WHERE SentToDeviceID = @SensorID AND Delivered = 0 AND AcknowledgedDate IS NULL")]
        internal class RuleActionResult_GetMessageForDevice : BaseDBMethod
        {
            [DBMethodParam("SensorID", typeof(long))]
            public long SensorID { get; private set; }
            public List<RuleActionResult> Result { get; private set; }


            public RuleActionResult_GetMessageForDevice(long sensorID)
            {
                // SensorID is set before the load because the query binds it as @SensorID.
                SensorID = sensorID;
                Result = Load<RuleActionResult>(this.ToDataTable());
            }
        }
        public static List<RuleActionResult> LoadGetMessageForLocalNotifier(long sensorID)
        {
            return new RuleActionResult_GetMessageForDevice(sensorID).Result;
        }
    }
}
