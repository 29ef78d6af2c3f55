using System;
using Express_Core.DataAccess;
using MySqlConnector;
using RedefineImpossible;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Express_Core.Tests
{
    /// <summary>
    /// Points the program at a fresh test database of this test run (EXPRESS_DB), built once by the program's own UpdateDB.
    /// </summary>
    public static class TestDb
    {
        public static readonly string Name = "express_core_test_" + Environment.ProcessId;
        private static readonly object padlock = new object();
        private static bool ready;

        public const string Server = "Server=127.0.0.1;Port=3306;User ID=express;Password=express;";

        public static void Ensure()
        {
            lock (padlock)
            {
                if (ready)
                    return;
                using (var connection = new MySqlConnection(Server))
                {
                    connection.Open();
                    new MySqlCommand("DROP DATABASE IF EXISTS `" + Name + "`; CREATE DATABASE `" + Name + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;", connection).ExecuteNonQuery();
                }
                Environment.SetEnvironmentVariable("EXPRESS_DB", Server + "Database=" + Name + ";");
                DataBaseBuilder.UpdateDB(typeof(Program).Assembly.GetName().Version, true);
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Database.ExecuteNonQuery("DROP DATABASE IF EXISTS `" + Name + "`;");
                ready = true;
            }
        }

        /// <summary>
        /// Removes devices, readings, commands and users, so that sign-in (allowed only while there are
        /// no more sensors than the licence grants) works again.
        /// </summary>
        public static void ClearDevices()
        {
            Ensure();
            Database.ExecuteNonQuery("DELETE FROM Sensor; DELETE FROM Gateway; DELETE FROM DataMessage; DELETE FROM PendingCommand; DELETE FROM RuleActionResult; DELETE FROM RuleDevice; DELETE FROM `User`; DELETE FROM SecurityAnswer;");
        }
    }
}
