/*
 * Drives the gateway server the way gateways do. GatewayHost.Ensure starts the server, Connect
 * opens a gateway link, Send writes one JSON line and ReadLine reads one back. WaitFor waits for a
 * condition, because a line's effects appear only after the server has handled it. Readings go out
 * as "readings" lines, acknowledgements as "ack" lines with "sid" and optional "data" queue ids,
 * and commands come back as "command" lines carrying a hex frame. Some tests call GatewayServer,
 * DataMessage or ExternalDataAccess directly instead. Dispose deletes sensors, gateways, data
 * messages and pending commands in the 3000-3999 range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Express_Core.Models;
using Monnit;
using Newtonsoft.Json.Linq;
using RedefineImpossible;
using Xunit;

namespace Express_Core.Tests
{
    /// <summary>
    /// Gateways talking to the program's gateway server (started as Program does) over its line protocol:
    /// readings in, acknowledgements in, commands out. Sensors and gateways use ids 3000-3999.
    /// </summary>
    public class GatewayServerTests : IDisposable
    {
        /// <summary>
        /// SQL range appended after a column name in each of Dispose's deletes.
        /// </summary>
        private const string Ids = " BETWEEN 3000 AND 3999";

        public GatewayServerTests()
        {
            // The licence check lets the server start only while there are no sensors: start it first.
            GatewayHost.Ensure();
        }

        public void Dispose()
        {
            // One batch clears four tables for the id range. Rule rows and MessageRuleResult rows
            // are removed by the test that creates them.
            Database.ExecuteNonQuery("DELETE FROM Sensor WHERE SensorID" + Ids + "; DELETE FROM Gateway WHERE GatewayID" + Ids +
                "; DELETE FROM DataMessage WHERE SensorID" + Ids + "; DELETE FROM PendingCommand WHERE SensorID" + Ids + ";");
        }

        /// <summary>Adds a sensor the way SensorController.ManualAddSensor does.</summary>
        private static void AddSensor(long id, long application, long display)
        {
            new Sensor
            {
                SensorID = id, SensorName = "Sensor " + id, ApplicationID = application, SensorDisplayID = display, PowerSourceID = 1,
                ReportInterval = 120, ActiveStateInterval = 120, MinimumCommunicationFrequency = 250,
                LastCommunicationDate = new DateTime(2099, 1, 1), IsActive = true, IsSleeping = true
            }.ForceInsert();
        }

        /// <summary>
        /// With no sensor id given, SensorID stays long.MinValue, which these tests use for a
        /// gateway not linked to a sensor.
        /// </summary>
        private static void AddGateway(long id, long sensorID = long.MinValue)
        {
            new Gateway { GatewayID = id, Name = "Gateway " + id, SensorID = sensorID }.ForceInsert();
        }

        /// <summary>
        /// The frame's second byte is the queue id, so each command's frame differs.
        /// </summary>
        private static void AddCommand(long sensorID, long queueID)
        {
            new PendingCommand { SensorID = sensorID, QueueID = queueID, CommandFrame = new byte[] { 1, (byte)queueID } }.Save();
        }

        /// <summary>
        /// Returns the first column of the first row, such as a COUNT(*) or a single field.
        /// </summary>
        private static object Scalar(string sql)
        {
            return Database.ExecuteQuery(sql).Tables[0].Rows[0][0];
        }

        private static long Count(string table, string where)
        {
            return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + table + " WHERE " + where));
        }

        /// <summary>
        /// One reading as a JSON object with profile 2, one Temperature datum, voltage 2.5 by
        /// default and signal strength -70. The date is written to whole seconds, so a test that
        /// compares stored dates must drop sub-second ticks first.
        /// </summary>
        private static string Reading(long sensorID, DateTime date, object value, double voltage = 2.5)
        {
            return new JObject { ["sensorID"] = sensorID, ["profileID"] = 2, ["date"] = date.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["voltage"] = voltage,
                ["signalStrength"] = -70, ["data"] = new JArray(new JObject { ["Description"] = "Temperature", ["Data"] = JToken.FromObject(value) }) }.ToString();
        }

        private static string Readings(long gatewayID, params string[] messages)
        {
            // Wraps readings in a single "readings" line. The line breaks from JObject.ToString's
            // indenting are removed because the protocol carries one JSON object per line.
            return "{\"type\":\"readings\",\"gatewayID\":" + gatewayID + ",\"messages\":[" + string.Join(",", messages).Replace("\n", "").Replace("\r", "") + "]}";
        }

        [Fact]
        public void ReadingIsStoredRunsTheRulesAndIsArchivedToCsv()
        {
            using var gateway = GatewayHost.Connect();
            AddSensor(3001, 2, 1);
            // A rule of type 1 with parameter 1 set to "60", attached to sensor 3001. Each reading
            // is expected to leave one MessageRuleResult.
            var rule = new RuleDefinition { RuleDefinitionTypeID = 1, Name = "Low battery 3001" };
            rule.Save();
            RuleParameterValue.Create(1, rule.RuleDefinitionID, "60");
            RuleDevice.Create(rule.RuleDefinitionID, 3001, null);
            // CSV archiving goes into a fresh temporary folder. The old settings are kept and
            // written back in finally.
            string folder = Directory.CreateTempSubdirectory().FullName;
            var old = new[] { "CSVArchiveEnabled", "CSVArchivePath", "ExecutionPath" }.ToDictionary(k => k, ConfigData.FindValue);
            try
            {
                ConfigData.SetAppSettings("CSVArchiveEnabled", "True");
                ConfigData.SetAppSettings("CSVArchivePath", folder);
                ConfigData.SetAppSettings("ExecutionPath", AppContext.BaseDirectory);
                // Truncates now to whole seconds to match the readings' date format, then dates
                // the readings two minutes and one minute back. For example, 10:15:42.7 gives
                // 10:13:42 and 10:14:42.
                DateTime now = DateTime.UtcNow, first = now.AddTicks(-now.Ticks % TimeSpan.TicksPerSecond).AddMinutes(-2), second = first.AddMinutes(1);

                gateway.Send(Readings(3001, Reading(3001, first, 21.5), Reading(3001, second, 22)));

                // The single archive file for sensor 3001, or "" while it does not exist yet.
                Func<string> csv = () => Directory.GetFiles(folder, "3001_*.csv").Select(File.ReadAllText).SingleOrDefault() ?? "";
                // The quoted sensor name appears once per row, so three pieces mean two rows. The
                // next check expects the header, which names DataMessageGUID, exactly once.
                Assert.True(GatewayHost.WaitFor(() => csv().Split("\"Sensor 3001\"").Length == 3), csv());
                Assert.Single(csv().Split("\"DataMessageGUID\",").Skip(1));
                var row = Database.ExecuteQuery("SELECT CalculatedData, Battery, GatewayID FROM DataMessage WHERE SensorID = 3001 ORDER BY MessageDate").Tables[0].Rows[0];
                // The older reading is stored with its datum as text, voltage 2.5 as Battery 50,
                // and the gateway id taken from the readings line.
                Assert.Equal(("[{\"Description\":\"Temperature\",\"Data\":\"21.5\"}]", 50, 3001L), ((string)row[0], Convert.ToInt32(row[1]), Convert.ToInt64(row[2])));
                // LastCommunicationDate follows the newer reading. The exact match here is why the
                // dates were truncated to whole seconds.
                Assert.Equal(second, Convert.ToDateTime(Scalar("SELECT LastCommunicationDate FROM Sensor WHERE SensorID = 3001")));
                // One rule result per reading.
                Assert.Equal(2, Count("MessageRuleResult", "Message LIKE 'SensorID: 3001 %'"));
            }
            finally
            {
                foreach (var setting in old)
                    ConfigData.SetAppSettings(setting.Key, setting.Value);
                Directory.Delete(folder, true);
                // Rule rows are keyed by the new rule id and by sensor 3001, outside what Dispose
                // cleans up.
                Database.ExecuteNonQuery("DELETE FROM RuleDevice WHERE SensorID = 3001; DELETE FROM RuleParameterValue WHERE RuleDefinitionID = " + rule.RuleDefinitionID +
                    "; DELETE FROM RuleDefinition WHERE RuleDefinitionID = " + rule.RuleDefinitionID + "; DELETE FROM MessageRuleResult WHERE Message LIKE 'SensorID: 3001 %';");
            }
        }

        [Fact]
        public void ReadingFromUnknownSensorIsSkippedAndLoggedTheRestStored()
        {
            using var gateway = GatewayHost.Connect();
            AddSensor(3002, 2, 1);
            // Standard error is redirected into a StringWriter to catch the unknown-sensor
            // message, and restored in finally.
            var log = new StringWriter();
            var error = Console.Error;
            Console.SetError(log);
            try
            {
                // Sensor 3999 has no row, so only its reading is dropped; the 3002 reading in the
                // same line must still be stored.
                gateway.Send(Readings(3002, Reading(3999, DateTime.UtcNow, 20), Reading(3002, DateTime.UtcNow, 21)));
                Assert.True(GatewayHost.WaitFor(() => Count("DataMessage", "SensorID = 3002") == 1));
                Assert.Contains("Unknown Sensor: 3999", log.ToString());
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Equal(0, Count("DataMessage", "SensorID = 3999"));
        }

        [Fact]
        public void GatewayMessageIsStored()
        {
            using var gateway = GatewayHost.Connect();
            // Counts every gateway message ("1" as the condition) because gateway 3003 has no row;
            // the test only looks for one more message.
            long before = Count("GatewayMessage", "1");
            gateway.Send("{\"type\":\"gateway\",\"gatewayID\":3003}");
            Assert.True(GatewayHost.WaitFor(() => Count("GatewayMessage", "1") == before + 1));
        }

        [Fact]
        public void AcknowledgementClearsPendingCommands()
        {
            using var gateway = GatewayHost.Connect();
            // Sensor 3004 has application 12 and 3014 has application 2, covering both
            // acknowledgement rules below. Each gets queue ids 1 and 2 and the pending flag.
            AddSensor(3004, 12, 3);
            AddSensor(3014, 2, 1);
            foreach (long id in new long[] { 3004, 3014 })
            {
                AddCommand(id, 1);
                AddCommand(id, 2);
                var s = Sensor.Load(id);
                s.PendingActionControlCommand = true;
                s.Save();
            }
            AddGateway(3040);
            // Blanks the firmware version so that a save of this gateway shows up as the default
            // version.
            Database.ExecuteNonQuery("UPDATE Gateway SET APNFirmwareVersion = '' WHERE GatewayID = 3040");
            // Reads the flag straight from the database row.
            Func<long, bool> pending = id => Convert.ToBoolean(Scalar("SELECT PendingActionControlCommand FROM Sensor WHERE SensorID = " + id));

            // Application 12 (and 13): only the acknowledged queue id; the flag stays while commands remain.
            gateway.Send("{\"type\":\"ack\",\"sid\":3004,\"data\":[1]}");
            Assert.True(GatewayHost.WaitFor(() => Count("PendingCommand", "SensorID = 3004") == 1));
            Assert.Equal(2, Convert.ToInt64(Scalar("SELECT QueueID FROM PendingCommand WHERE SensorID = 3004")));
            Assert.True(pending(3004));
            gateway.Send("{\"type\":\"ack\",\"sid\":3004,\"data\":[2]}");
            Assert.True(GatewayHost.WaitFor(() => !pending(3004)));

            // Other applications: every pending command.
            gateway.Send("{\"type\":\"ack\",\"sid\":3014,\"data\":[1]}");
            Assert.True(GatewayHost.WaitFor(() => !pending(3014)));
            Assert.Equal(0, Count("PendingCommand", "SensorID = 3014"));

            // A gateway's flag is not a column (only the device object has it): what shows is the gateway saved.
            gateway.Send("{\"type\":\"ack\",\"sid\":3040}");
            Assert.True(GatewayHost.WaitFor(() => (Scalar("SELECT APNFirmwareVersion FROM Gateway WHERE GatewayID = 3040") as string) == ConfigData.FindValue("DefaultFirmwareVersion")));
        }

        [Fact]
        public void RegisteredCommandIsSentToTheGatewayThatReportedTheSensor()
        {
            using var gateway = GatewayHost.Connect();
            AddSensor(3005, 2, 1);
            // A reading comes first so the server knows which connection reported sensor 3005.
            gateway.Send(Readings(3005, Reading(3005, DateTime.UtcNow, 20)));
            Assert.True(GatewayHost.WaitFor(() => Count("DataMessage", "SensorID = 3005") == 1));

            // The command is expected on that connection as a "command" line, with urgent set and
            // the frame as upper-case hex, "0AFF".
            GatewayServer.RegisterActionCommand(3005, new byte[] { 0x0A, 0xFF }, true);

            var line = JObject.Parse(gateway.ReadLine());
            Assert.Equal(("command", 3005L, true, "0AFF"), ((string)line["type"], (long)line["sensorID"], (bool)line["urgent"], (string)line["frame"]));
        }

        [Fact]
        public void DevicesHandedBackAfterAReadingAreSaved()
        {
            using var gateway = GatewayHost.Connect();
            AddSensor(3006, 2, 1);
            AddGateway(3006);
            // The server changes nothing that is stored; saving shows as the program's own Save rules
            // applied to the values it fetched (interval limits, default firmware version).
            Database.ExecuteNonQuery("UPDATE Sensor SET ReportInterval = 5000 WHERE SensorID = 3006; UPDATE Gateway SET APNFirmwareVersion = '' WHERE GatewayID = 3006;");

            gateway.Send(Readings(3006, Reading(3006, DateTime.UtcNow, 20)));

            // By the Save rules named above, a ReportInterval of 5000 is expected back as 720,
            // with MinimumCommunicationFrequency at 1445.
            Assert.True(GatewayHost.WaitFor(() => Convert.ToDouble(Scalar("SELECT ReportInterval FROM Sensor WHERE SensorID = 3006")) == 720));
            Assert.Equal(1445, Convert.ToInt32(Scalar("SELECT MinimumCommunicationFrequency FROM Sensor WHERE SensorID = 3006")));
            Assert.True(GatewayHost.WaitFor(() => (Scalar("SELECT APNFirmwareVersion FROM Gateway WHERE GatewayID = 3006") as string) == ConfigData.FindValue("DefaultFirmwareVersion")));
        }

        [Fact]
        public void SensorsFoundByGatewayAreOnlyThatGatewaysOwn()
        {
            AddSensor(3010, 2, 1);
            AddSensor(3011, 2, 1);
            AddGateway(3010, 3010);
            AddGateway(3011, 3011);

            // Only gateway 3010 is linked to sensor 3010, so the 3011 pair must not appear in the
            // result.
            var found = new ExternalDataAccess().FindSensorsByGateway(3010);

            Assert.Equal(new[] { 3010L }, found.Select(s => s.SensorID));
        }

        [Fact]
        public void AcknowledgementWithoutDataMatchesQueueZero()
        {
            AddSensor(3008, 13, 4);
            AddCommand(3008, 0);
            AddCommand(3008, 5);
            var sensor = Sensor.Load(3008);
            sensor.PendingActionControlCommand = true;
            sensor.Save();

            // Calls the clear method directly with queue 0 and no data. Only the queue-0 command
            // is removed, and because queue 5 remains, the flag stays set.
            GatewayServer.ClearPendingActionControlCommand(sensor, 0, new byte[0]);

            Assert.Equal(5, Convert.ToInt64(Scalar("SELECT QueueID FROM PendingCommand WHERE SensorID = 3008")));
            Assert.True(Convert.ToBoolean(Scalar("SELECT PendingActionControlCommand FROM Sensor WHERE SensorID = 3008")));
        }

        [Fact]
        public void BooleanReadingIsTranslatedByTheDisplay()
        {
            AddSensor(3007, 3, 6);
            var data = new List<Datum> { new Datum { Description = "Contact", Data = true } };
            // Application 3 with display 6 turns a true contact datum into "Closed" in the
            // calculated data.
            Assert.Equal("[{\"Description\":\"Contact\",\"Data\":\"Closed\"}]", DataMessage.CalculateIncomingData(data, 3007));
        }

        [Fact]
        public void ReadingsDatedOutsideTheAcceptedRangeAreNotStored()
        {
            AddSensor(3009, 2, 1);
            var sensor = Sensor.Load(3009);
            // Dates on each side of two limits: one second before and exactly at a fixed lower
            // bound, then nine and eleven days ahead of now. Only the middle two are expected
            // stored, so the lower bound is inclusive and the upper one falls between nine and
            // eleven days.
            DateTime[] dates = { new DateTime(2010, 3, 31, 23, 59, 59), new DateTime(2010, 4, 1), DateTime.UtcNow.AddDays(9), DateTime.UtcNow.AddDays(11) };
            foreach (DateTime date in dates)
            {
                var message = new Monnit.Mine.SensorMessage { SensorID = 3009, ProfileID = 2, MessageDate = date, Voltage = 2.5 };
                message.Data.Add(new Datum { Description = "Temperature", Data = 20 });
                // Each message is built from the reading with gateway 3009 and saved directly,
                // without going through the server.
                new DataMessage(message, 3009, sensor).Save();
            }
            var stored = Database.ExecuteQuery("SELECT MessageDate FROM DataMessage WHERE SensorID = 3009 ORDER BY MessageDate").Tables[0].Rows;
            // The nine-day date is compared by its day only.
            Assert.Equal(new[] { dates[1], dates[2].Date }, new[] { Convert.ToDateTime(stored[0][0]), Convert.ToDateTime(stored[1][0]).Date });
            Assert.Equal(2, stored.Count);
        }
    }
}
