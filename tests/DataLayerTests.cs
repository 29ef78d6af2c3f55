using System;
using System.Data;
using System.Linq;
using Express_Core.DataAccess;
using Express_Core.Models;
using MySqlConnector;
using RedefineImpossible;
using Xunit;

namespace Express_Core.Tests
{
    public class DataLayerTests
    {
        public DataLayerTests()
        {
            TestDb.Ensure();
        }

        private static string Snapshot()
        {
            var tables = Database.ExecuteQuery("SHOW TABLES").Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            var checksums = Database.ExecuteQuery("CHECKSUM TABLE " + string.Join(", ", tables.Select(t => "`" + t + "`"))).Tables[0];
            return string.Join(";", checksums.Rows.Cast<DataRow>().Select(r => r[0] + "=" + r[1]));
        }

        [Fact]
        public void UpdateDB_OnEmptyDatabase_CreatesSchemaAndSeeds_AndASecondRunChangesNothing()
        {
            string testDb = Environment.GetEnvironmentVariable("EXPRESS_DB");
            string build = TestDb.Name + "_build";
            using (var connection = new MySqlConnection(TestDb.Server))
            {
                connection.Open();
                new MySqlCommand("CREATE DATABASE `" + build + "`;", connection).ExecuteNonQuery();
            }
            try
            {
                Environment.SetEnvironmentVariable("EXPRESS_DB", TestDb.Server + "Database=" + build + ";");
                DataBaseBuilder.UpdateDB(new Version(1, 2, 3, 4), true);
                string first = Snapshot();

                Assert.Equal("100000", ConfigData.FindValue("WorkFactor"));
                Assert.Equal("1.2.3.4", ConfigData.FindValue("DatabaseVersion"));
                Assert.Equal("BACnet_Core.BACnetEngine", Plugin.Load(1).Class);
                Assert.True(SecurityQuestion.LoadAll().Count >= 3);
                Assert.NotEmpty(SensorDisplay.LoadAll().Where(d => d.IsDefault && d.ApplicationID == 2));

                DataBaseBuilder.UpdateDB(new Version(1, 2, 3, 4), true);
                Assert.Equal(first, Snapshot());
            }
            finally
            {
                Environment.SetEnvironmentVariable("EXPRESS_DB", testDb);
                DataBaseBuilder.UpdateDB(typeof(Program).Assembly.GetName().Version, true);
                Database.ExecuteNonQuery("DROP DATABASE `" + build + "`;");
            }
        }

        [Fact]
        public void UserProfile_SaveFindUpdateDelete_RoundTrips()
        {
            var user = new UserProfile { Email = "round.trip@example.com", Password = "O'Brien\\pw", IsAdmin = true };
            user.Save();
            Assert.True(user.UserID > 0);

            UserProfile found = UserProfile.FindEmail("Round.Trip@example.com");
            Assert.Equal(user.UserID, found.UserID);
            Assert.Equal("O'Brien\\pw", found.Password);
            Assert.True(found.IsAdmin);

            found.IsAdmin = false;
            found.Save();
            Assert.False(UserProfile.Load(user.UserID).IsAdmin);

            found.Delete();
            Assert.Null(UserProfile.Load(user.UserID));
            Assert.True(UserProfile.FindEmail("round.trip@example.com").UserID < 0);
        }

        [Fact]
        public void Settings_AreStoredAndReadBack()
        {
            BACnetConfig.SetAppSettings("DataLayerTestKey", "On");
            Assert.Equal("On", BACnetConfig.FindValue("DataLayerTestKey"));
            BACnetConfig.SetAppSettings("DataLayerTestKey", "Off");
            Assert.Equal("Off", BACnetConfig.FindValue("DataLayerTestKey"));

            Assert.Equal("", ConfigData.AppSettings("DataLayerTestMissing"));
            Assert.Equal("fallback", ConfigData.AppSettings("DataLayerTestMissing", "fallback"));
            ConfigData.SetAppSettings("DataLayerTestStored", "stored");
            Assert.Equal("stored", ConfigData.AppSettings("DataLayerTestStored"));
            Assert.Equal("stored", ConfigData.AppSettings("DataLayerTestStored", "fallback"));
        }

        [Fact]
        public void PendingCommand_LoadBySensorID_RunsItsGivenBody()
        {
            var kept = new PendingCommand { SensorID = 2001, CommandFrame = new byte[] { 1, 2, 3 }, IsUrgent = true };
            kept.Save();
            new PendingCommand { SensorID = 2002, CommandFrame = new byte[] { 4 } }.Save();

            var loaded = PendingCommand.LoadBySensorID(2001);

            Assert.Single(loaded);
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded[0].CommandFrame);
            Assert.True(loaded[0].IsUrgent);
            loaded[0].Delete();
            Assert.Empty(PendingCommand.LoadBySensorID(2001));
        }
    }
}
