/*
 * Represents one sensor reading stored in the DataMessage table, together with the database
 * commands that read and write it. A reading is built from an incoming gateway message: the raw
 * data is stored as JSON, and CalculatedData is computed through the sensor's display
 * computations. Save assigns a GUID and inserts the reading; once it has a GUID, Save only updates
 * its notification and note flags. Battery is worked out lazily from the voltage and the sensor's
 * power source. DataDisplay and the CSV methods turn stored readings into text, and a 30-second
 * cache serves each sensor's latest reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RedefineImpossible;
using Newtonsoft.Json;

namespace Express_Core.Models
{
    [DBClass("DataMessage")]
    public class DataMessage : BaseDBObject
    {
        private bool _MeetsNotificationRequirement = false;
        private bool _HasNote = false;
        private bool _IsAuthenticated = false;

        /// <summary>
        /// Most fields start at their type's MinValue, which the code uses as a not-set marker. The
        /// Battery getter, for example, only computes a value while Voltage is above
        /// Double.MinValue and _Battery is still negative.
        /// </summary>
        private Guid _DataMessageGUID = Guid.Empty;
        private Int64 _SensorID = Int64.MinValue;
        private DateTime _MessageDate = DateTime.MinValue;
        /// <summary>
        /// Defaults to the UTC time at which the object is created.
        /// </summary>
        private DateTime _InsertDate = DateTime.UtcNow;
        private int _State = Int32.MinValue;
        private int _SignalStrength = Int32.MinValue;
        private int _LinkQuality = Int32.MinValue;
        private int _Battery = Int32.MinValue;
        private String _Data = String.Empty;
        private Int64 _SensorDisplayID = Int64.MinValue;
        private String _CalculatedData = String.Empty;
        private Double _Voltage = Double.MinValue;
        private Int64 _GatewayID = Int64.MinValue;
        private long _ApplicationID = Int64.MinValue;

        public DataMessage()
        { }

        /// <summary>
        /// Builds a reading from an incoming message. Raw data is stored as a JSON string, and
        /// CalculatedData is computed at once, which loads the sensor, its display and its
        /// computations from the database. SensorDisplayID comes from the passed sensor, GatewayID
        /// from the caller, and LinkQuality is the message's signal-strength percentage.
        /// </summary>
        public DataMessage(Monnit.Mine.SensorMessage mineMessage, Int64 gatewayid, Sensor sensor)
        {
            SensorID = mineMessage.SensorID;
            ApplicationID = mineMessage.ProfileID;
            MessageDate = mineMessage.MessageDate;
            State = mineMessage.State;
            InsertDate = DateTime.UtcNow;
            SignalStrength = mineMessage.SignalStrength;
            Voltage = mineMessage.Voltage;
            LinkQuality = mineMessage.SignalStrengthPercent();
            Data = DataMessage.JsonStringify(mineMessage.Data);
            SensorDisplayID = sensor.SensorDisplayID;
            // Uses the SensorID assigned above; if this line ran before that assignment, the
            // sensor would be loaded with Int64.MinValue.
            CalculatedData = DataMessage.CalculateIncomingData(mineMessage.Data, SensorID);
            GatewayID = gatewayid;
            IsAuthenticated = mineMessage.IsAuthenticated;
        }

        [DBProp("MessageDate", AllowNull = false)]
        public DateTime MessageDate
        {
            get { return _MessageDate; }
            set
            {
                _MessageDate = value;
            }
        }
        [DBProp("SensorID", AllowNull = false)]
        public Int64 SensorID
        {
            get { return _SensorID; }
            set
            {
                _SensorID = value;
            }
        }
        [DBProp("DataMessageGUID", IsGuidPrimaryKey = true)]
        public Guid DataMessageGUID
        {
            get { return _DataMessageGUID; }
            set
            {
                _DataMessageGUID = value;
            }
        }
        [DBProp("State")]
        public int State
        {
            get { return _State; }
            set
            {
                _State = value;
            }
        }
        [DBProp("InsertDate")]
        public DateTime InsertDate
        {
            get { return _InsertDate; }
            set
            {
                _InsertDate = value;
            }
        }
        [DBProp("SignalStrength")]
        public int SignalStrength
        {
            // A stored value of exactly 128 is reported as the LinkQuality value instead; any
            // other value is returned as stored, and the setter stores without this check.
            get { if (_SignalStrength == 128) { return _LinkQuality; } return _SignalStrength; }
            set { _SignalStrength = value; }
        }
        [DBProp("LinkQuality")]
        public int LinkQuality
        {
            get { return _LinkQuality; }
            set
            {
                _LinkQuality = value;
            }
        }
        [DBProp("ApplicationID")]
        public long ApplicationID
        {
            get { return _ApplicationID; }
            set { _ApplicationID = value; }
        }
        /// <summary>
        /// Has no DBProp attribute, so it is not a stored column. The Battery getter fills it from
        /// the sensor when it is zero or less and then reuses it.
        /// </summary>
        public long PowerSourceID { get; set; }
        [DBProp("Battery")]
        public int Battery
        {
            get
            {
                // Battery is computed lazily on first read and cached in _Battery, so later reads
                // return the stored number without touching the database. Once _Battery holds zero
                // or more, whether from a set or an earlier computation, it is returned as is.
                if (Voltage > Double.MinValue && _Battery < 0)
                {
                    try
                    {
                        // A voltage of exactly 0 is reported as 100 percent without loading any
                        // power source.
                        if (Voltage == 0)
                        {
                            _Battery = 100;
                        }
                        else
                        {
                            // The sensor is loaded only when PowerSourceID is zero or less, so a
                            // caller that already set it saves one database read.
                            if(PowerSourceID <= 0)
                            {
                                Sensor thisSensor = Sensor.Load(SensorID);
                                PowerSourceID = thisSensor.PowerSourceID;
                            }
                            PowerSource thisPowerSource = PowerSource.Load(PowerSourceID);
                            // The power source converts the voltage to a percentage, which is
                            // turned into an int with ToInt and cached.
                            _Battery = thisPowerSource.Percent(Voltage).ToInt();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception thrown by the lookups or the conversion gives a battery of
                        // 0. The exception is logged only when the LogNullPowerSourceExceptions
                        // app setting is true, and that setting defaults to False.
                        if (ConfigData.AppSettings("LogNullPowerSourceExceptions", "False").ToBool())
                        { ex.Log("DataMessage.Battery_get: SensorID" + SensorID.ToString()); }
                        _Battery = 0;
                    }
                }
                return _Battery;
            }
            set
            {
                _Battery = value;
            }
        }
        [DBProp("Data", MaxLength = 2000)]
        public string Data
        {
            get { return _Data; }
            set
            {
                // Null is stored as an empty string, so this property never returns null to the
                // JSON helpers or DataDisplay.
                if (value == null) { _Data = string.Empty; }
                else { _Data = value; }
            }
        }

        [DBProp("SensorDisplayID", AllowNull = false)]
        public Int64 SensorDisplayID
        {
            get { return _SensorDisplayID; }
            set
            {
                _SensorDisplayID = value;
            }
        }
        [DBProp("CalculatedData", MaxLength = 2000)]
        public string CalculatedData
        {
            get { return _CalculatedData; }
            set
            {
                // Same null-to-empty rule as Data.
                if (value == null) { _CalculatedData = string.Empty; }
                else { _CalculatedData = value; }
            }
        }
        [DBProp("IsAuthenticated", AllowNull = true)]
        public bool IsAuthenticated
        {
            get { return _IsAuthenticated; }
            set
            {
                _IsAuthenticated = value;
            }
        }
        [DBProp("Voltage")]
        public double Voltage
        {
            get { return _Voltage; }
            set
            {
                _Voltage = value;
            }
        }
        [DBProp("MeetsNotificationRequirement")]
        public bool MeetsNotificationRequirement
        {
            get { return _MeetsNotificationRequirement; }
            set
            {
                _MeetsNotificationRequirement = value;
            }
        }
        [DBProp("GatewayID")]
        public Int64 GatewayID
        {
            get { return _GatewayID; }
            set
            {
                _GatewayID = value;
            }
        }

        [DBProp("HasNote", AllowNull = false)]
        public bool HasNote
        {
            get { return _HasNote; }
            set
            {
                _HasNote = value;
            }
        }

        public static DataMessage Load(Guid ID)
        {
            return Load<DataMessage>(ID);
        }

        public static List<DataMessage> LoadAll()
        {
            return LoadAll<DataMessage>();
        }

        public static List<DataMessage> LoadAllBySensorID(Int64 id)
        {
            return LoadByForeignKey<DataMessage>("SensorID", id);
        }

        /// <summary>
        /// An empty list becomes an empty string rather than "[]", so a reading with no items
        /// stores "" in Data and in CalculatedData.
        /// </summary>
        public static string JsonStringify(List<Monnit.Datum> data)
        {
            if (data.Count > 0)
            {
                return JsonConvert.SerializeObject(data);
            }
            else
            {
                return "";
            }
        }
        public static List<Monnit.Datum> JsonDeStringify(string json)
        {
            return JsonConvert.DeserializeObject<List<Monnit.Datum>>(json);
        }
        public static List<TranslationDatum> JsonDeStringifyTranslationDatum(string json)
        {
            // Collapses each doubled quote to a single one before parsing, so CSV-style escaped
            // text such as ""Label"" becomes the JSON string "Label".
            json = json.Replace("\"\"", "\"");

            return JsonConvert.DeserializeObject<List<TranslationDatum>>(json);
        }
        /// <summary>
        /// Turns a reading's raw data into computed display values using the sensor's display
        /// settings. Boolean items are translated into display text and kept. Every item also feeds
        /// valueToProcess, from which each SensorDisplayComputation builds and evaluates an
        /// expression. The result is a JSON list: the translated booleans come first, in data
        /// order, followed by one entry per computation, described by its Type.
        /// </summary>
        public static string CalculateIncomingData(List<Monnit.Datum> data, Int64 id)
        {
            Sensor curSensor = Sensor.Load(id);
            SensorDisplay curSensorDisplay = SensorDisplay.Load(curSensor.SensorDisplayID);
            List<SensorDisplayComputation> calculations = SensorDisplayComputation.LoadBySensorDisplayID(curSensorDisplay.SensorDisplayID);
            List<Monnit.Datum> decodedData = new List<Monnit.Datum>();

            // Holds one entry per data item, in the same order, so index i always refers to the
            // item being processed and computations can address items by position.
            List<string> valueToProcess = new List<string>();
            int i = 0;
            foreach (var item in data)
            {
                if (data != null)
                {
                    //translate the data
                    if (item.Data.ToString().ToLower() == "true" || (item.Data.ToString().ToLower() == "false"))
                    {
                        // A value reading true or false, in any letter case, is replaced by the
                        // display's translation text. That text is also kept as its own output
                        // entry; other values pass through as their string form.
                        valueToProcess.Add(SensorDisplay.TranslationValueDisplay(curSensorDisplay, item.Data.ToString()));
                        Monnit.Datum tmp = new Monnit.Datum();
                        tmp.Description = item.Description;
                        tmp.Data = valueToProcess[i];
                        decodedData.Add(tmp);
                    }
                    else
                    {
                        valueToProcess.Add(item.Data.ToString());
                    }
                }
                i++;
            }

            // Example: data [true, 12.5] with one computation gives valueToProcess [translated
            // text, "12.5"] and two output entries: the translated text, then the computation's
            // result.
            for (int j = 0; j < calculations.Count; j++)
            {
                Monnit.Datum newItem = new Monnit.Datum();
                string myExpression = SensorDisplayComputation.BuildExpression(calculations[j].SensorDisplayComputationID, valueToProcess);
                newItem.Description = calculations[j].Type;
                newItem.Data = SensorDisplayComputation.DoTheMaths(myExpression);
                decodedData.Add(newItem);
            }

            return DataMessage.JsonStringify(decodedData);
        }
        /// <summary>
        /// Fills the sensor display's DisplayValue template for one message. A placeholder written
        /// {i} takes the raw data item at position i. A placeholder written with reversed braces,
        /// }i{, takes the computed item at position i of CalculatedData, where translated booleans
        /// come before computation results. Example: template "{0} F (}0{)" with data [72.1] and
        /// computed [22.2777] gives "72.1 F (22.278)".
        /// </summary>
        public static string DataDisplay(DataMessage message)
        {
            SensorDisplay curSensorDisplay = SensorDisplay.Load(message.SensorDisplayID);
            string tmpString = curSensorDisplay.DisplayValue;
            string output = "";
            if (string.IsNullOrEmpty(tmpString))
            {
                // With no template, the computed JSON is shown with its brackets and braces turned
                // into spaces; an empty CalculatedData gives an empty string.
                return message.CalculatedData.Replace("[", " ").Replace("{", " ").Replace("}", " ").Replace("]", " ");
            }
            List<Monnit.Datum> tmpDatum = DataMessage.JsonDeStringify(message.Data);
            List<Monnit.Datum> calcedOutput = DataMessage.JsonDeStringify(message.CalculatedData);
            // The loop is skipped when deserialization yields null.
            for (int i = 0; tmpDatum != null && i < tmpDatum.Count; i++)
            {
                tmpString = tmpString.Replace("{" + i.ToString() + "}", tmpDatum[i].Data.ToString());
            }
            output = tmpString;
            // When the filled template is only the word true or false, it is swapped for the }0{
            // placeholder, so the first computed entry is shown instead.
            if (output.ToLower() == "true" || (output.ToLower() == "false"))
            {
                output = output.ToLower().Replace("true", "}0{").Replace("false", "}0{");
            }
            if (calcedOutput != null)
            {
                for (int i = 0; i < calcedOutput.Count; i++)
                {
                    double doubleValue;
                    // Numeric computed values are rounded to 3 decimal places before substitution,
                    // so 2.34567 becomes 2.346; other values are inserted as their string form.
                    if (double.TryParse(calcedOutput[i].Data.ToString(), out doubleValue))
                    {
                        var roundedValue = Math.Round(doubleValue, 3);
                        output = output.Replace("}" + i.ToString() + "{", roundedValue.ToString());


                    }
                    else
                    {
                        output = output.Replace("}" + i.ToString() + "{", calcedOutput[i].Data.ToString());
                    }
                }
            }
            else
            {
                // Without computed data, the result has only the raw substitutions: any }i{
                // placeholders stay in the text and the true/false swap above is dropped.
                return tmpString;
            }
            return output;
        }

        /// <summary>
        /// Maps a received signal strength (rssi) to a 0 to 100 percentage, using one of three
        /// piecewise linear scales chosen by generation and sensor type. An rssi of 0 means no
        /// reading and gives 0.
        /// </summary>
        public static int GetSignalStrengthPercent(string generation, Int64 sensorTypeID, int rssi)
        {
            int signalStrength = 0;
            if (rssi != 0) // 0 means we do not have a signal strength
            {
                // GEN2, in any letter case: above -90 the value is rssi + 150, so -80 gives 70; at
                // -90 or below it is (rssi + 115) * 2.4, so -100 gives 36.
                if (generation.ToUpper() == "GEN2")
                {
                    if (rssi > -90)
                    {
                        signalStrength = rssi + 90 + 60;
                    }
                    else
                    {
                        signalStrength = ((rssi + 115) * 2.4).ToInt();
                    }
                }
                else
                {
                    // Sensor type 4: above -70 the value is (rssi + 70) * 2 + 60, so -60 gives 80;
                    // at -70 or below, the second scale reaches 0 at -84.
                    if (sensorTypeID == 4)
                    {
                        if (rssi > -70)
                        {
                            signalStrength = ((rssi + 70) * 2) + 60;
                        }
                        else
                        {
                            signalStrength = ((rssi + 84) * 4.2857).ToInt();
                        }
                    }
                    else
                    {
                        // All other types: above -80 the value is (rssi + 80) * 4 / 3 + 60 with
                        // integer division, so -71 gives 72; at -80 or below it is (rssi + 100) *
                        // 3, so -90 gives 30.
                        if (rssi > -80)
                        {
                            signalStrength = ((rssi + 80) * 4 / 3) + 60;
                        }
                        else
                        {
                            signalStrength = ((rssi + 100) * 3);
                        }
                    }
                }
            }
            // Clamps the result to 0 through 100. For example, a GEN2 rssi of -40 computes 110 and
            // returns 100, and -120 on the last scale computes -60 and returns 0.
            return (signalStrength <= 100 ? (signalStrength >= 0 ? signalStrength : 0) : 100);
        }

        /// <summary>
        /// Returns the sensor's latest message from a 30-second cache keyed by sensor ID, loading
        /// it by GUID on a miss. An empty GUID with no cached entry returns null, and a null load
        /// is not cached, so the next call tries again.
        /// </summary>
        public static DataMessage LoadLastBySensorQuick(Int64 sensorID, Guid dataMessageGUID, DateTime lastCommunicationDate)
        {
            // ClearLastBySensorQuick builds the same key, so the two formats must stay equal.
            var key = string.Format("LastDataMessage_SID{0}", sensorID);
            DataMessage returnMessage = TimedCache.RetrieveObject<DataMessage>(key);
            if (returnMessage == null)
            {
                if (dataMessageGUID != Guid.Empty)
                {
                    returnMessage = DataMessage.Load(dataMessageGUID);
                    if (returnMessage != null)
                    {
                        TimedCache.AddObjectToCach(key, returnMessage, new TimeSpan(0, 0, 30));
                    }
                }
            }
            return returnMessage;
        }
        /// <summary>
        /// Drops the cached latest message, so the next LoadLastBySensorQuick reads it again from
        /// the database.
        /// </summary>
        public static void ClearLastBySensorQuick(Int64 sensorID)
        {
            var key = string.Format("LastDataMessage_SID{0}", sensorID);
            TimedCache.RemoveObject(key);
        }

        /// <summary>
        /// Runs LoadLastBySensorID and returns its single row, or null when the query finds none.
        /// </summary>
        public static DataMessage loadlastbysensor(Int64 sensorid)
        {
            return new LoadLastBySensorID(sensorid).Result;
        }
        /// <summary>
        /// A null GUID is passed on as Guid.Empty.
        /// </summary>
        public static List<DataMessage> LoadBySensorandDateRange(Int64 sensorID, DateTime fromDate, DateTime toDate, int count, Guid? dataMessageGUID = null)
        {
            return new LoadBySensorAndDateRange(sensorID, fromDate, toDate, count, dataMessageGUID ?? Guid.Empty).Result;
        }

        /// <summary>
        /// Column order must match ToCSVHeaderString. Embedded quotes in the sensor name, the
        /// display value and the raw data are doubled, as CSV requires inside quoted fields. The
        /// date is written in server local time.
        /// </summary>
        public string ToCSVString(Sensor sensor)
        {
            // Each row calls DataDisplay, which loads the sensor display, and reads Battery, which
            // may load the sensor and power source, so exporting many messages issues database
            // reads for each row.
            string csv = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\",\"{7}\",\"{8}\",\"{9}\",\"{10}\",\"{11}\"\r\n",
                DataMessageGUID,
                SensorID,
                System.Net.WebUtility.HtmlDecode(sensor.SensorName).Replace("\"", "\"\""),
                MessageDate.ToLocalTime(),
                DataMessage.DataDisplay(this).Replace("\"", "\"\""),
                Battery,
                Data.Replace("\"", "\"\""),
                State,
                GatewayID,
                MeetsNotificationRequirement,
                SignalStrength,
                Voltage);
            csv = csv.TrimEnd(',');
            return csv;
        }

        public static string ToCSVHeaderString()
        {
            string header = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}",
                "\"DataMessageGUID\",",
                "\"SensorID\",",
                "\"Sensor Name\",",
                "\"Date\",",
                "\"Formatted Value\",",
                "\"Battery\",",
                "\"Raw Data\",",
                "\"Sensor State\",",
                "\"GatewayID\",",
                "\"Alert Sent\",",
                "\"Signal Strength\",",
                "\"Voltage\",");
            // Each name carries a trailing comma; TrimEnd drops the last one before the line
            // break, giving twelve quoted columns in the same order as ToCSVString.
            header = header.TrimEnd(',') + "\r\n";
            return header;
        }

        /// <summary>
        /// A message without a GUID is given a new one and inserted; a message with a GUID is
        /// updated, which changes only MeetsNotificationRequirement and HasNote. The GUID is
        /// assigned even when Insert skips a message for its date, so saving that object again
        /// takes the update path.
        /// </summary>
        public override void Save()
        {
            if (DataMessageGUID == Guid.Empty)
            {
                DataMessageGUID = Guid.NewGuid();
                new Insert(this);
                return;
            }
            new Update(this);
        }

        /// <summary>
        /// Loads a sensor's latest message. On SQL Server this is the row matching the sensor's
        /// LastCommunicationDate and LastDataMessageGUID, which the MySQL insert below sets. On
        /// MySQL it is the row with the newest MessageDate.
        /// </summary>
        [DBMethodBody(DBMS.SQLServer, @"
        SELECT
          dm.* 
        FROM dbo.[DataMessage] dm WITH(NOLOCK)
        INNER JOIN dbo.[Sensor] s WITH(NOLOCK) ON dm.SensorID = s.SensorID AND dm.MessageDate = s.LastCommunicationDate AND dm.DataMessageGUID = s.LastDataMessageGUID
        WHERE s.SensorID = @SensorID;
        "
        )]
        [DBMethodBody(DBMS.MySQL, "SELECT * FROM DataMessage WHERE SensorID = @SensorID ORDER BY MessageDate DESC LIMIT 1;")]
        [DBMethod("Message_LoadLastBySensor")]
        internal class LoadLastBySensorID : BaseDBMethod
        {
            [DBMethodParam("SensorID", typeof(Int64))]
            public Int64 SensorID { get; private set; }
            public DataMessage Result { get; private set; }
            public LoadLastBySensorID(Int64 sensorID)
            {
                this.SensorID = sensorID;
                // FirstOrDefault leaves Result null when no row matches.
                Result = Load<DataMessage>(this.ToDataTable()).FirstOrDefault();
            }
        }
        /// <summary>
        /// Writes a new message. The MySQL body also marks the sensor awake, with this message as
        /// its last communication. It then deletes that sensor's messages dated earlier than the
        /// oldest of its newest 5000.
        /// </summary>
        [DBMethodBody(DBMS.MySQL, @"
	            INSERT INTO DataMessage ( DataMessageGUID ,  SensorID,   MessageDate,   State,  SignalStrength,  LinkQuality,  Battery,   Data,   Voltage,  MeetsNotificationRequirement,   InsertDate,   GatewayID,  SensorDisplayID,  CalculatedData, IsAuthenticated)
	                             VALUES ('@DataMessageGuid',@SensorID, '@MessageDate', @State, @SignalStrength, @LinkQuality, @Battery, '@Data', @Voltage, @MeetsNotificationRequirement, '@InsertDate', @GatewayID, @SensorDisplayID, '@CalculatedData', '@IsAuthenticated');
                UPDATE Sensor
                SET LastCommunicationDate =  '@MessageDate', LastDataMessageGUID = '@DataMessageGuid', IsSleeping = 0
                WHERE SensorID = @SensorID;

				DELETE FROM DataMessage 
				WHERE SensorID = @SensorID 
				AND MessageDate < (SELECT Min(MessageDate) FROM (SELECT MessageDate FROM DataMessage WHERE SensorID = @SensorID ORDER BY MessageDate DESC limit 5000) AS t);				
		")]
        [DBMethod("DataMessage_Insert")]
        class Insert : BaseDBMethod
        {
            [DBMethodParam("MessageDate", typeof(DateTime))]
            public DateTime MessageDate { get; private set; }
            [DBMethodParam("SensorID", typeof(Int64))]
            public Int64 SensorID { get; private set; }
            [DBMethodParam("DataMessageGuid", typeof(Guid))]
            public Guid DataMessageGuid { get; private set; }
            [DBMethodParam("State", typeof(int))]
            public int State { get; private set; }
            [DBMethodParam("SignalStrength", typeof(int))]
            public int SignalStrength { get; private set; }
            [DBMethodParam("LinkQuality", typeof(int))]
            public int LinkQuality { get; private set; }
            [DBMethodParam("Battery", typeof(int))]
            public int Battery { get; private set; }
            [DBMethodParam("Data", typeof(String))]
            public String Data { get; private set; }
            [DBMethodParam("CalculatedData", typeof(String))]
            public String CalculatedData { get; private set; }
            [DBMethodParam("SensorDisplayID", typeof(Int64))]
            public Int64 SensorDisplayID { get; private set; }
            [DBMethodParam("Voltage", typeof(Double))]
            public Double Voltage { get; private set; }
            [DBMethodParam("MeetsNotificationRequirement", typeof(Boolean))]
            public Boolean MeetsNotificationRequirement { get; private set; }
            [DBMethodParam("InsertDate", typeof(DateTime))]
            public DateTime InsertDate { get; private set; }
            [DBMethodParam("GatewayID", typeof(Int64))]
            public Int64 GatewayID { get; private set; }
            [DBMethodParam("HasNote", typeof(Boolean))]
            public Boolean HasNote { get; private set; }
            [DBMethodParam("IsAuthenticated", typeof(Boolean))]
            public Boolean IsAuthenticated { get; private set; }

            public Insert(DataMessage message)
            {


                // Messages dated before a fixed lower bound, or more than 10 days after the
                // current UTC time, are dropped without any database call.
                if (message.MessageDate < new DateTime(2010, 4, 1) || message.MessageDate > DateTime.UtcNow.AddDays(10))
                {
                    //returns nothing if the date is junk
                    return;
                }
                Sensor curSensor = Sensor.Load(message.SensorID);
                MessageDate = message.MessageDate;
                SensorID = message.SensorID;
                DataMessageGuid = message.DataMessageGUID;
                State = message.State;
                SignalStrength = message.SignalStrength;
                LinkQuality = message.LinkQuality;
                Battery = message.Battery;
                Data = message.Data;
                // SensorDisplayID comes from the sensor as currently stored, not from the message.
                SensorDisplayID = curSensor.SensorDisplayID;
                CalculatedData = message.CalculatedData;
                Voltage = message.Voltage;
                MeetsNotificationRequirement = message.MeetsNotificationRequirement;
                InsertDate = message.InsertDate;
                GatewayID = message.GatewayID;
                HasNote = message.HasNote;
                IsAuthenticated = message.IsAuthenticated;

                this.Execute();
            }

        }
        /// <summary>
        /// Changes only MeetsNotificationRequirement and HasNote, matching the row by GUID,
        /// SensorID and MessageDate, so all three must equal the stored values for any row to
        /// change.
        /// </summary>
        [DBMethodBody(DBMS.SQLServer, @"
    UPDATE dbo.[DataMessage] SET MeetsNotificationRequirement = @MeetsNotificationRequirement, HasNote = @HasNote WHERE DataMessageGUID = @DataMessageGUID AND SensorID = @SensorID AND MessageDate = @MessageDate;
    ")]
        [DBMethodBody(DBMS.MySQL, @"
    UPDATE DataMessage SET MeetsNotificationRequirement = @MeetsNotificationRequirement, HasNote = @HasNote WHERE DataMessageGUID = @DataMessageGUID AND SensorID = @SensorID AND MessageDate = @MessageDate 
    ")]
        [DBMethod("DataMessage_Update")]
        internal class Update : BaseDBMethod
        {
            [DBMethodParam("MessageDate", typeof(DateTime))]
            public DateTime MessageDate { get; private set; }
            [DBMethodParam("SensorID", typeof(Int64))]
            public Int64 SensorID { get; private set; }
            [DBMethodParam("DataMessageGuid", typeof(Guid))]
            public Guid DataMessageGuid { get; private set; }
            [DBMethodParam("MeetsNotificationRequirement", typeof(bool))]
            public Boolean MeetsNotificationRequirement { get; private set; }
            [DBMethodParam("HasNote", typeof(bool))]
            public Boolean HasNote { get; private set; }
            public bool Result { get; private set; }
            /// <summary>
            /// Forwards to DataMessage.LoadBySensorAndDateRange; a null GUID becomes Guid.Empty.
            /// </summary>
            public static List<DataMessage> LoadBySensorAndDateRange(Int64 sensorID, DateTime fromDate, DateTime toDate, int count, Guid? dataMessageGUID = null)
            {
                return new DataMessage.LoadBySensorAndDateRange(sensorID, fromDate, toDate, count, dataMessageGUID ?? Guid.Empty).Result;
            }
            public Update(DataMessage message)
            {
                MessageDate = message.MessageDate;
                SensorID = message.SensorID;
                DataMessageGuid = message.DataMessageGUID;
                MeetsNotificationRequirement = message.MeetsNotificationRequirement;
                HasNote = message.HasNote;

                // A database error is passed on to the caller (through Save).
                try
                {
                    this.Execute();
                    Result = true;
                }
                catch
                {
                    Result = false;
                    throw;
                }
            }
        }
        /// <summary>
        /// Updates the same two flags in a table named DataMessage_ plus MessageDate's year and
        /// month in yyyyMM form. The form comes from CONVERT style 112 (yyyyMMdd) cut to six
        /// characters, and the statement runs through sp_executesql with typed parameters.
        /// </summary>
        [DBMethodBody(DBMS.SQLServer, @"
    Declare @Sql Nvarchar(4000) = 'UPDATE MonnitMessages.dbo.DataMessage_' + LEFT(CONVERT(VARCHAR, @MessageDate, 112),6) + ' SET MeetsNotificationRequirement = @IMeetsNotificationRequirement, HasNote = @IHasNote WHERE DataMessageGUID = @IDataMessageGUID AND SensorID = @ISensorID AND MessageDate = @IMessageDate';
    exec sp_executesql @Sql,N'@IDataMessageGUID UniqueIdentifier,@ISensorID bigint,@IMessageDate datetime,@IMeetsNotificationRequirement bit,@IHasNote bit',@IDataMessageGUID = @DataMessageGUID, @ISensorID = @SensorID, @IMessageDate = @MessageDate, @IMeetsNotificationRequirement =@MeetsNotificationRequirement, @IHasNote =@HasNote
    ")]
        [DBMethod("DataMessage_UpdateExternal")]
        internal class UpdateExternal : BaseDBMethod
        {
            [DBMethodParam("MessageDate", typeof(DateTime))]
            public DateTime MessageDate { get; private set; }
            [DBMethodParam("SensorID", typeof(Int64))]
            public Int64 SensorID { get; private set; }
            [DBMethodParam("DataMessageGuid", typeof(Guid))]
            public Guid DataMessageGuid { get; private set; }
            [DBMethodParam("MeetsNotificationRequirement", typeof(bool))]
            public Boolean MeetsNotificationRequirement { get; private set; }
            [DBMethodParam("HasNote", typeof(bool))]
            public Boolean HasNote { get; private set; }
            public bool Result { get; private set; }

            public UpdateExternal(DataMessage message)
            {
                MessageDate = message.MessageDate;
                SensorID = message.SensorID;
                DataMessageGuid = message.DataMessageGUID;
                MeetsNotificationRequirement = message.MeetsNotificationRequirement;
                HasNote = message.HasNote;

                try
                {
                    this.Execute();
                    Result = true;
                }
                catch
                {
                    // Unlike Update, a failure is swallowed and reported only by Result being
                    // false.
                    Result = false;
                    return;
                }
            }
        }
        /// <summary>
        /// Returns up to Count messages for the sensor with MessageDate between FromDate and
        /// ToDate, inclusive, newest first.
        /// </summary>
        [DBMethodBody(DBMS.MySQL, "SELECT * FROM DataMessage WHERE SensorID = @SensorID AND MessageDate BETWEEN '@FromDate' AND '@ToDate' ORDER BY MessageDate DESC LIMIT @Count;")]
        [DBMethod("DataMessage_LoadBySensorAndDateRange")]
        internal class LoadBySensorAndDateRange : BaseDBMethod
        {
            [DBMethodParam("SensorID", typeof(Int64))]
            public Int64 SensorID { get; private set; }

            [DBMethodParam("FromDate", typeof(DateTime))]
            public DateTime FromDate { get; private set; }

            [DBMethodParam("ToDate", typeof(DateTime))]
            public DateTime ToDate { get; private set; }

            [DBMethodParam("Count", typeof(int))]
            public int Count { get; private set; }

            [DBMethodParam("DataMessageGUID", typeof(Guid))]
            public Guid DataMessageGUID { get; private set; }

            public List<DataMessage> Result { get; private set; }

            public LoadBySensorAndDateRange(Int64 sensorID, DateTime fromDate, DateTime toDate, int count, Guid? dataMessageGUID = null)
            {
                this.SensorID = sensorID;
                this.FromDate = fromDate;
                this.ToDate = toDate;
                this.Count = count;
                this.DataMessageGUID = dataMessageGUID ?? Guid.Empty;
                Result = Load<DataMessage>(this.ToDataTable());
            }
        }
    }
}
