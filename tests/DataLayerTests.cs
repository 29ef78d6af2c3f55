/*
 * Checks the data layer against the test database: building the schema and seed data,
 * save/load/delete round trips, the two settings stores, JSON null handling and dirty tracking on
 * sensors and gateways. Tests that need a different database swap the EXPRESS_DB environment
 * variable, which carries the connection string, and restore it in finally. The sensor and gateway
 * rows that tests insert with fixed ids are deleted in finally.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Express_Core.DataAccess;
using Express_Core.Models;
using Express_Core.Models.CustomModels;
using MySqlConnector;
using Newtonsoft.Json;
using RedefineImpossible;
using Xunit;

namespace Express_Core.Tests
{
    /// <summary>
    /// There is no shared fixture: each test relies on the constructor's TestDb.Ensure and cleans
    /// up what it inserts.
    /// </summary>
    public class DataLayerTests
    {
        public DataLayerTests()
        {
            TestDb.Ensure();
        }

        /// <summary>
        /// Fingerprints the whole database as "table=checksum" pairs joined by ';'. It lists tables
        /// with SHOW TABLES and runs one CHECKSUM TABLE over all of them, with each name in
        /// backquotes. Equal strings mean no table's content changed.
        /// </summary>
        private static string Snapshot()
        {
            var tables = Database.ExecuteQuery("SHOW TABLES").Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            var checksums = Database.ExecuteQuery("CHECKSUM TABLE " + string.Join(", ", tables.Select(t => "`" + t + "`"))).Tables[0];
            return string.Join(";", checksums.Rows.Cast<DataRow>().Select(r => r[0] + "=" + r[1]));
        }

        [Fact]
        public void UpdateDB_OnEmptyDatabase_CreatesSchemaAndSeeds_AndASecondRunChangesNothing()
        {
            // The current setting is kept so finally can point back at the test database.
            string testDb = Environment.GetEnvironmentVariable("EXPRESS_DB");
            // A separate database named after the test one. It is created through a connection
            // that has no Database part, because it does not exist yet.
            string build = TestDb.Name + "_build";
            using (var connection = new MySqlConnection(TestDb.Server))
            {
                connection.Open();
                new MySqlCommand("CREATE DATABASE `" + build + "`;", connection).ExecuteNonQuery();
            }
            try
            {
                // Points the data layer at the new, empty database.
                Environment.SetEnvironmentVariable("EXPRESS_DB", TestDb.Server + "Database=" + build + ";");
                // The version passed in is expected to be stored as DatabaseVersion.
                DataBaseBuilder.UpdateDB(new Version(1, 2, 3, 4), true);
                string first = Snapshot();

                // The seed data expected after a build: settings, the BACnet plug-in row, at least
                // three security questions and a default display for application 2.
                Assert.Equal("100000", ConfigData.FindValue("WorkFactor"));
                Assert.Equal("1.2.3.4", ConfigData.FindValue("DatabaseVersion"));
                Assert.Equal("BACnet_Core.BACnetEngine", Plugin.Load(1).Class);
                Assert.True(SecurityQuestion.LoadAll().Count >= 3);
                Assert.NotEmpty(SensorDisplay.LoadAll().Where(d => d.IsDefault && d.ApplicationID == 2));

                // A second run at the same version must leave every table's checksum unchanged.
                DataBaseBuilder.UpdateDB(new Version(1, 2, 3, 4), true);
                Assert.Equal(first, Snapshot());
            }
            finally
            {
                Environment.SetEnvironmentVariable("EXPRESS_DB", testDb);
                // Brings the test database up to the program's own version again before dropping
                // the build database through it.
                DataBaseBuilder.UpdateDB(typeof(Program).Assembly.GetName().Version, true);
                Database.ExecuteNonQuery("DROP DATABASE `" + build + "`;");
            }
        }

        [Fact]
        public void UserProfile_SaveFindUpdateDelete_RoundTrips()
        {
            // The password holds a quote and a backslash, so the round trip shows they are stored
            // and read back unchanged.
            var user = new UserProfile { Email = "round.trip@example.com", Password = "O'Brien\\pw", IsAdmin = true };
            user.Save();
            // Saving a new profile assigns its id.
            Assert.True(user.UserID > 0);

            // Looking up the email with different capitals must still find the profile.
            UserProfile found = UserProfile.FindEmail("Round.Trip@example.com");
            Assert.Equal(user.UserID, found.UserID);
            Assert.Equal("O'Brien\\pw", found.Password);
            Assert.True(found.IsAdmin);

            found.IsAdmin = false;
            found.Save();
            Assert.False(UserProfile.Load(user.UserID).IsAdmin);

            found.Delete();
            Assert.Null(UserProfile.Load(user.UserID));
            // A missing email gives a profile with a negative id rather than null, whereas Load of
            // a missing id gives null.
            Assert.True(UserProfile.FindEmail("round.trip@example.com").UserID < 0);
        }

        [Fact]
        public void Settings_AreStoredAndReadBack()
        {
            // Setting the same key twice must overwrite the value, not keep the first one.
            BACnetConfig.SetAppSettings("DataLayerTestKey", "On");
            Assert.Equal("On", BACnetConfig.FindValue("DataLayerTestKey"));
            BACnetConfig.SetAppSettings("DataLayerTestKey", "Off");
            Assert.Equal("Off", BACnetConfig.FindValue("DataLayerTestKey"));

            // AppSettings gives "" for a missing key unless a fallback is passed, and a stored
            // value wins over the fallback.
            Assert.Equal("", ConfigData.AppSettings("DataLayerTestMissing"));
            Assert.Equal("fallback", ConfigData.AppSettings("DataLayerTestMissing", "fallback"));
            ConfigData.SetAppSettings("DataLayerTestStored", "stored");
            Assert.Equal("stored", ConfigData.AppSettings("DataLayerTestStored"));
            Assert.Equal("stored", ConfigData.AppSettings("DataLayerTestStored", "fallback"));
        }

        [Fact]
        public void NullToEmptyStringResolver_WritesInstancePropertiesOnly()
        {
            string json = JsonConvert.SerializeObject(new ExternalDataSubscription(), new JsonSerializerSettings { ContractResolver = new NullToEmptyStringResolver() });

            // EndPoint, null on a new object, is written as "".
            // FirstExternalSubscriptionAttemptImmediate is absent because only instance properties
            // are written.
            Assert.Contains("\"EndPoint\":\"\"", json);
            Assert.DoesNotContain("FirstExternalSubscriptionAttemptImmediate", json);
        }

        [Fact]
        public void SensorDisplay_TranslationValueDisplay_WithoutTranslation_IsNotFound()
        {
            // A display with no translation for the value yields "Not Found".
            Assert.Equal("Not Found", SensorDisplay.TranslationValueDisplay(new SensorDisplay(), "true"));
        }

        [Fact]
        public void DataMessage_Save_OfAStoredMessage_ReportsAFailedUpdate()
        {
            var message = new DataMessage { DataMessageGUID = Guid.NewGuid(), SensorID = 2101, MessageDate = DateTime.UtcNow, HasNote = true };
            string testDb = Environment.GetEnvironmentVariable("EXPRESS_DB");
            try
            {
                // The connection string names a database that does not exist, so saving is
                // expected to throw rather than return quietly.
                Environment.SetEnvironmentVariable("EXPRESS_DB", TestDb.Server + "Database=" + TestDb.Name + "_missing;");
                Assert.ThrowsAny<Exception>(() => message.Save());
            }
            finally
            {
                Environment.SetEnvironmentVariable("EXPRESS_DB", testDb);
            }
        }

        [Fact]
        public void Sensor_NewTimeOfDaySchedule_MarksBlock2Dirty()
        {
            new Sensor { SensorID = 2102, SensorName = "Schedule", ApplicationID = 2, SensorDisplayID = 1, PowerSourceID = 1 }.ForceInsert();
            try
            {
                Sensor sensor = Sensor.Load(2102);
                // Setting active hours from 08:00 to 17:00 marks general config block 2 dirty.
                sensor.SetTimeOfDayActive(new TimeSpan(8, 0, 0), new TimeSpan(17, 0, 0));
                Assert.True(sensor.GeneralConfig2Dirty);

                // After MarkClean, replacing that schedule with the generation's default bytes
                // must mark the block dirty again.
                sensor.MarkClean();
                sensor.TimeOfDayActive = Sensor.DefaultTimeOfDayBytes(sensor.GenerationType);
                Assert.True(sensor.GeneralConfig2Dirty);
            }
            finally
            {
                Database.ExecuteNonQuery("DELETE FROM Sensor WHERE SensorID = 2102;");
            }
        }

        [Fact]
        public void Sensor_NextCommunicationDate_WithLinkIntervalZero_Ends()
        {
            // One short and one four-part firmware version, each with a link interval of 0 and a
            // report interval of 10. The property is read on a worker task, so a computation that
            // never returns fails the test after 10 seconds instead of hanging it.
            foreach (string firmware in new[] { "1.2", "2.5.0.0" })
            {
                var sensor = new Sensor { SensorID = 2103, ReportInterval = 10, TransmitIntervalLink = 0, FirmwareVersion = firmware, LastCommunicationDate = DateTime.UtcNow.AddMinutes(-30) };
                var next = Task.Run(() => sensor.NextCommunicationDate);
                Assert.True(next.Wait(TimeSpan.FromSeconds(10)), "firmware " + firmware);
                // With a zero link interval the expected result is DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, next.Result);
            }
        }

        [Fact]
        public void Gateway_NewSnmpTrapPort_MarksItDirty()
        {
            new Gateway { GatewayID = 2104, Name = "Trap port" }.ForceInsert();
            try
            {
                Gateway loaded = Gateway.Load(2104);
                // Setting the SNMP trap port on a loaded gateway must mark it dirty.
                loaded.SNMPTrapPort1 = 162;
                Assert.True(loaded.IsDirty);
            }
            finally
            {
                Database.ExecuteNonQuery("DELETE FROM Gateway WHERE GatewayID = 2104;");
            }
        }

        [Fact]
        public void Gateway_EditsOfListedGateways_MarkThemDirty()
        {
            new Gateway { GatewayID = 2105, Name = "Listed", SensorID = 2105 }.ForceInsert();
            try
            {
                // Gateways from both list loaders, by sensor id and all, must track edits the same
                // way a single Load does.
                Gateway bySensor = Gateway.LoadbySensorID(2105).Single();
                bySensor.GatewayIP = "10.0.0.5";
                Assert.True(bySensor.IsDirty);

                Gateway fromAll = Gateway.LoadAll().Single(g => g.GatewayID == 2105);
                fromAll.GatewayIP = "10.0.0.6";
                Assert.True(fromAll.IsDirty);
            }
            finally
            {
                Database.ExecuteNonQuery("DELETE FROM Gateway WHERE GatewayID = 2105;");
            }
        }

        [Fact]
        public void PendingCommand_LoadBySensorID_RunsItsGivenBody()
        {
            // Two commands for different sensors. Loading by 2001 must return only the first, with
            // its frame and urgent flag intact.
            var kept = new PendingCommand { SensorID = 2001, CommandFrame = new byte[] { 1, 2, 3 }, IsUrgent = true };
            kept.Save();
            new PendingCommand { SensorID = 2002, CommandFrame = new byte[] { 4 } }.Save();

            var loaded = PendingCommand.LoadBySensorID(2001);

            Assert.Single(loaded);
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded[0].CommandFrame);
            Assert.True(loaded[0].IsUrgent);
            // Deleting the loaded command leaves none for sensor 2001.
            loaded[0].Delete();
            Assert.Empty(PendingCommand.LoadBySensorID(2001));
        }
    }
}
