/*
 * Maps a PendingCommand row that holds a stored command frame for one sensor, and packs and
 * unpacks the pipe-delimited text kept in SerializedRecipientProperties. Two formats are handled.
 * The control-unit format holds two states, two times clamped to the 16-bit range and a relay
 * flag. The local-alert format holds four booleans and a device name. Each Create method writes
 * the field order that its Parse partner reads back, so the two must change together. A nested
 * query class reads the pending rows for a sensor and runs its query in its constructor.
 */
using RedefineImpossible;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Express_Core
{
    [DBClass("PendingCommand")]
    public class PendingCommand : BaseDBObject
    {
		private long _PendingCommandID = long.MinValue;

		[DBProp("PendingCommandID", IsPrimaryKey = true)]
		public long PendingCommandID
		{
			get { return _PendingCommandID; }
			set { _PendingCommandID = value; }
		}

		private long _SensorID = long.MinValue;

		[DBProp("SensorID", AllowNull = false)]
		public long SensorID
		{
			get { return _SensorID; }
			set { _SensorID = value; }
		}
        
		private bool _IsDeleted = false;

		[DBProp("IsDeleted")]
		public bool IsDeleted
		{
			get { return _IsDeleted; }
			set { _IsDeleted = value; }
		}

		private bool _IsUrgent = false;

		[DBProp("IsUrgent")]
		public bool IsUrgent
		{
			get { return _IsUrgent; }
			set { _IsUrgent = value; }
		}

		private byte[] _CommandFrame;

		[DBProp("CommandFrame", AllowNull = false, MaxLength = 255)]
		public byte[] CommandFrame
		{
			get { return _CommandFrame; }
			set { _CommandFrame = value; }
		}

		private long _QueueID = long.MinValue;

		[DBProp("QueueID")]
		public long QueueID
		{
			get { return _QueueID; }
			set { _QueueID = value; }
		}

		/// <summary>
		/// Defaults to the UTC time at which the object is constructed.
		/// </summary>
		private DateTime _CreateDate = DateTime.UtcNow;

		[DBProp("CreateDate")]
		public DateTime CreateDate
		{
			get { return _CreateDate; }
			set { _CreateDate = value; }
		}

		private string _SerializedRecipientProperties = string.Empty;

		[DBProp("SerializedRecipientProperties", MaxLength = 2000, AllowNull = true)]
		public string SerializedRecipientProperties
		{
			get { return _SerializedRecipientProperties; }
			set { _SerializedRecipientProperties = value; }
		}

		/// <summary>
		/// Maps state codes 1, 2 and 3 to relay action text; every other value, 0 included, gives
		/// an empty string.
		/// </summary>
		public static string DisplayStateText(int state)
        {
			string retVal = "";
			switch (state)
			{
				case 1:
					retVal = "Turn Relay Off";
					break;
				case 2:
					retVal = "Turn Relay On";
					break;
				case 3:
					retVal = "Toggle Relay";
					break;
				default:
					retVal = "";
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Times are clamped to 0..65535 so they fit the UInt16 that Parse reads back. Relay is 1
		/// when state1 is positive and 2 otherwise. Example: (2, 0, -5, 70000) gives
		/// "2|0|0|65535|1".
		/// </summary>
		public static string CreateControlUnitSerializedRecipientProperties(int state1, int state2, int time1, int time2)
        {
			if (time1 < 0) time1 = 0;
			if (time1 > UInt16.MaxValue) time1 = UInt16.MaxValue;

			if (time2 < 0) time2 = 0;
			if (time2 > UInt16.MaxValue) time2 = UInt16.MaxValue;

			int relay = (state1 > 0 ? 1 : 2);
            string retVal = string.Format("{0}|{1}|{2}|{3}|{4}", state1, state2, time1, time2, relay);

			return retVal;
		}

		/// <summary>
		/// Outputs start at 0 and are filled in field order. If anything throws, such as null
		/// input, fewer than four fields or a bad value, the exception is swallowed and the fields
		/// set so far keep their values.
		/// </summary>
		public static void ParseControlUnitSerializedRecipientProperties(string serialized, out int state1, out int state2, out UInt16 time1, out UInt16 time2, out int relay)
		{
			state1 = 0;
			state2 = 0;
			time1 = 0;
			time2 = 0;
			relay = 0;

			try
			{
				// RemoveEmptyEntries drops empty fields. For "1||3|4" there are three values:
				// state2 becomes 3 and time1 becomes 4, then reading values[3] throws, leaving
				// time2 and relay at 0.
				string[] values = serialized.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

				state1 = values[0].ToInt();
				state2 = values[1].ToInt();
			
				//check parsed value and cast to UInt16
				int time = values[2].ToInt();
                // The stored text may be out of range, and Convert.ToUInt16 would throw on
                // anything outside 0..65535, so the value is clamped first.
                if (time < 0) time = 0;
                if (time > UInt16.MaxValue) time = UInt16.MaxValue;
                time1 = Convert.ToUInt16(time);

				time = values[3].ToInt();
				if (time < 0) time = 0;
				if (time > UInt16.MaxValue) time = UInt16.MaxValue;
				time2 = Convert.ToUInt16(time);

				// Relay is read only when a fifth field exists, so a four-field string leaves
				// relay at 0.
				if (values.Length > 4)
				{
					relay = values[4].ToInt();
				}
            }
			catch { }
		}

		/// <summary>
		/// string.Format writes the booleans as "True" or "False"; for example, (true, false, true,
		/// true, "Hall") gives "True|False|True|True|Hall".
		/// </summary>
		public static string CreateLocalAlertSerializedRecipientProperties(bool led, bool buzzer, bool autoScroll, bool backLight, string deviceName)
		{
			string retVal = string.Format("{0}|{1}|{2}|{3}|{4}", led, buzzer, autoScroll, backLight, deviceName);

			return retVal;
		}

		/// <summary>
		/// Every flag defaults to true and the name to empty. With an empty device name, Create
		/// writes a trailing '|'. The split drops that empty field, values[4] throws, and
		/// deviceName stays empty while the four flags keep their parsed values.
		/// </summary>
		public static void ParseLocalAlertSerializedRecipientProperties(string serialized, out bool led, out bool buzzer, out bool autoScroll, out bool backLight, out string deviceName)
		{
			led = true;
			buzzer = true;
			autoScroll = true;
			backLight = true;
			deviceName = string.Empty;

			try
			{
				string[] values = serialized.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

				led = values[0].ToBool();
				buzzer = values[1].ToBool();
				autoScroll = values[2].ToBool();
				backLight = values[3].ToBool();
				deviceName = values[4];
			}
			catch { }
		}

		/// <summary>
		/// Only rows not flagged IsDeleted are returned; the constructor runs the query, so
		/// creating the object is the call.
		/// </summary>
		[DBMethodBody(DBMS.MySQL, "\r\nSELECT\r\n  * \r\nFROM PendingCommand \r\nWHERE SensorID  = @SensorID\r\n  AND IsDeleted = 0")]
		internal class PendingCommand_LoadBySensorID : BaseDBMethod
		{

			[DBMethodParam("SensorID", typeof(long))]
			public long SensorID { get; private set; }

			public List<PendingCommand> Result { get; private set; }

			public PendingCommand_LoadBySensorID(long sensorID)
			{
				SensorID = sensorID;

				// SensorID is assigned first because the query reads it as its parameter when
				// ToDataTable runs.
				Result = Load<PendingCommand>(this.ToDataTable());
			}
		}

		/// <summary>
		/// Loads a list of PendingCommand objects by SensorID
		/// </summary>
		/// <param name="sensorID">The unique identifier for the sensor</param>
		/// <returns>A list of PendingCommand objects</returns>
		public static List<PendingCommand> LoadBySensorID(long sensorID)
		{
			return new PendingCommand_LoadBySensorID(sensorID).Result;
		}
	}
}
