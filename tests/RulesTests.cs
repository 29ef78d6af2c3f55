/*
 * Exercises the rules engine end to end. Each test inserts a sensor in the 4000–4999 range,
 * attaches rule definitions and actions with numbered parameter values, then feeds readings in one
 * of two ways: as JSON lines over a gateway connection, or directly through
 * RulesEngine.ProcessRule. Outcomes are read back as triggered MessageRuleResult rows, as mail
 * captured by a local SMTP sink, or as PendingCommand rows and the command lines the gateway
 * server writes back. The constructor runs before any sensor exists, and Dispose clears sensor,
 * rule-device and pending-command rows for the whole range after each test. SMTP settings are
 * swapped in only while a WithSmtp body runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Express_Core.Models;
using Express_Core_Interfaces;
using Express_Core_Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RedefineImpossible;
using Xunit;

namespace Express_Core.Tests
{
    /// <summary>
    /// Rules on readings and their actions, loaded by the rules engine from Express_Core_Rules.dll.
    /// Sensors 4000-4999; power source 1 turns 2.0-3.0 V into 0-100 % battery.
    /// </summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// Shared by the three DELETE statements in Dispose; its trailing semicolon lets them be
        /// concatenated into one batch.
        /// </summary>
        private const string Ids = " BETWEEN 4000 AND 4999;";
        /// <summary>
        /// Same order as the values array in WithSmtp, which pairs the two by index.
        /// </summary>
        private static readonly string[] SmtpKeys = { "SMTPHost", "SMTPPort", "SMTPUser", "SMTPPassword", "SMTPFromName", "SMTPFromEmail", "SMTPUseSSL" };

        public RulesTests()
        {
            // The licence lets the gateway server start only while there are no sensors; Startup sets
            // the rules' folder at every start.
            GatewayHost.Ensure();
            ConfigData.SetAppSettings("ExecutionPath", ExpressUtil.RootPath);
        }

        public void Dispose()
        {
            // Only these three tables are cleared. Results therefore filters by sensor ID, and the
            // defaults test measures a difference from a starting count, so rule and result rows
            // left by earlier runs do not affect the assertions.
            Database.ExecuteNonQuery("DELETE FROM Sensor WHERE SensorID" + Ids + "DELETE FROM RuleDevice WHERE SensorID" + Ids + "DELETE FROM PendingCommand WHERE SensorID" + Ids);
        }

        private static void AddSensor(long id, long application, long display)
        {
            // Power source 1 gives the 2.0–3.0 V battery scale that every battery assertion relies
            // on.
            new Sensor { SensorID = id, ApplicationID = application, SensorDisplayID = display, PowerSourceID = 1, SensorName = "Rules " + id }.ForceInsert();
        }

        /// <summary>
        /// Saves the definition first so its generated RuleDefinitionID exists for the RuleDevice
        /// link and for each (parameter ID, value) row. The ID is returned so actions can be
        /// attached.
        /// </summary>
        private static long Rule(long type, long sensorId, params (long Id, string Value)[] values)
        {
            var rule = new RuleDefinition { RuleDefinitionTypeID = type, Name = "Rule " + Guid.NewGuid() };
            rule.Save();
            new RuleDevice { RuleDefinitionID = rule.RuleDefinitionID, SensorID = sensorId }.Save();
            foreach (var value in values)
                new RuleParameterValue { RuleParameterID = value.Id, RuleDefinitionID = rule.RuleDefinitionID, Value = value.Value }.Save();
            return rule.RuleDefinitionID;
        }

        private static void AddAction(long rule, long type, params (long Id, string Value)[] values)
        {
            // Saved before its parameter values so RuleActionID is assigned.
            var action = new RuleAction { RuleActionTypeID = type, RuleDefinitionID = rule, Name = "Action " + Guid.NewGuid() };
            action.Save();
            foreach (var value in values)
                new RuleActionParameterValue { RuleActionParameterID = value.Id, RuleActionID = action.RuleActionID, Value = value.Value }.Save();
        }

        /// <summary>A reading as the gateway server hands it to the rules engine.</summary>
        private static SensorData Reading(long sensorId, double voltage, params object[] data)
        {
            // One Datum per argument; the gateway ID 4900 is the same one GatewayLine uses.
            var message = new Monnit.Mine.SensorMessage { SensorID = (uint)sensorId, MessageDate = DateTime.UtcNow, Voltage = voltage, Data = data.Select(d => new Monnit.Datum { Description = "d", Data = d }).ToList() };
            // The sensor is loaded from the database here, so AddSensor has to run before Reading.
            return RulesEngine.DataMessageToSensorData(new DataMessage(message, 4900, Sensor.Load(sensorId)));
        }

        private static string GatewayLine(long sensorId, int application, object datum, params double[] voltages)
        {
            // One message per voltage, in the given order, all with the same datum. For example,
            // 2.6, 2.5 and 2.4 V give three readings at 60, 50 and 40 % battery.
            return JsonConvert.SerializeObject(new { type = "readings", gatewayID = 4900, messages = voltages.Select(v => new { sensorID = sensorId, profileID = application, voltage = v, data = new[] { new { Description = "d", Data = datum } } }) });
        }

        private static List<string> Results(long sensorId)
        {
            // The space after the ID keeps sensor 4001 from matching a longer ID such as 40010;
            // only results flagged DoTrigger count.
            return BaseDBObject.LoadAll<MessageRuleResult>().Where(r => r.DoTrigger && r.Message.StartsWith("SensorID: " + sensorId + " ")).Select(r => r.Message).ToList();
        }

        private static List<string> ReadCommands(GatewayHost.Connection gateway, int count, Func<string, bool> wanted)
        {
            var frames = new List<string>();
            string line;
            // Stops after count matching frames or when the connection returns no more lines, so
            // the list can be shorter than count.
            while (frames.Count < count && (line = gateway.ReadLine()) != null)
            {
                JObject command = JObject.Parse(line);
                // Lines whose frame fails the filter, or that are not urgent, are read and dropped
                // without counting.
                if (wanted((string)command["frame"]) && (bool)command["urgent"])
                    frames.Add((string)command["frame"]);
            }
            return frames;
        }

        private static async Task WithSmtp(SmtpSink sink, Func<Task> body)
        {
            // Current values are captured before overwriting so the finally block can put them
            // back.
            string[] saved = SmtpKeys.Select(ConfigData.FindValue).ToArray();
            // Points mail at the local sink's port without SSL; the user, password and sender are
            // the values the mail assertions check.
            string[] values = { "127.0.0.1", sink.Port.ToString(), "mailer", "s3cret", "Express Rules", "rules@example.com", "false" };
            for (int i = 0; i < SmtpKeys.Length; i++)
                ConfigData.SetAppSettings(SmtpKeys[i], values[i]);
            try
            {
                await body();
            }
            finally
            {
                // Runs even when the body or an assertion inside it throws.
                for (int i = 0; i < SmtpKeys.Length; i++)
                    ConfigData.SetAppSettings(SmtpKeys[i], saved[i]);
            }
        }

        [Fact]
        public void LowBatteryTriggersAtOrBelowTheLevelOnReadingsFromAGateway()
        {
            AddSensor(4001, 2, 1);
            // Level 50: 2.6 V is 60 %, 2.5 V is 50 % and 2.4 V is 40 %, so only the last two
            // readings trigger.
            Rule(1, 4001, (1, "50"));
            using (var gateway = GatewayHost.Connect())
                gateway.Send(GatewayLine(4001, 2, 21.5, 2.6, 2.5, 2.4));
            // Readings sent through the gateway are processed asynchronously, so the test polls
            // until both results exist.
            Assert.True(GatewayHost.WaitFor(() => Results(4001).Count >= 2));
            Assert.Equal(new[] { "50", "40" }, Results(4001).Select(m => Regex.Match(m, "Battery:  (\\d+) ").Groups[1].Value));
        }

        [Fact]
        public void SensorReadingComparesTheChosenRawOrCalculatedDatumAndDropsAMismatchedDisplay()
        {
            AddSensor(4002, 2, 2);
            // Each tuple is (comparison, desired value, datum), and every rule uses display 2 to
            // match the sensor. For a reading of 20, datum 3 compares 20 as is, so "> 10", "< 30"
            // and "= 20" trigger while "= 21" does not. Datum 4 compares the calculated value 68,
            // so "> 50" triggers while "> 70" and "< 60" do not.
            foreach (var (op, value, datum) in new[] { (">", "10", "3"), (">", "50", "4"), (">", "70", "4"), ("<", "30", "3"), ("<", "60", "4"), ("=", "20", "3"), ("=", "21", "3") })
                Rule(2, 4002, (2, value), (3, op), (5, "2"), (6, datum));
            // Display 1 differs from the sensor's display 2, so this rule is expected to be
            // dropped rather than evaluated.
            long mismatched = Rule(2, 4002, (2, "1"), (3, ">"), (5, "1"), (6, "1"));
            AddSensor(4003, 3, 6);
            // Two equality rules on a boolean reading; the single-result assertion below shows
            // exactly one of them triggers.
            Rule(2, 4003, (2, "1"), (3, "="), (5, "6"), (6, "5"));
            Rule(2, 4003, (2, "0"), (3, "="), (5, "6"), (6, "5"));

            RulesEngine.ProcessRule(new List<SensorData> { Reading(4002, 3.0, 20), Reading(4003, 3.0, true) });

            // Sorted ordinally because processing order is not asserted; the bare "20" is the text
            // of the equality match.
            Assert.Equal(new[] { "20", "20 is above the desired value (10)", "20 is below the desired value (30)", "68 is above the desired value (50)" },
                Results(4002).Select(m => Regex.Match(m, "Reading:  (.*?)\\s+Time").Groups[1].Value).OrderBy(m => m, StringComparer.Ordinal));
            Assert.Single(Results(4003));
            // Eight rules were linked, so seven links left means only the mismatched rule's
            // RuleDevice row was removed.
            Assert.Equal(7, RuleDevice.LoadBySensorID(4002).Count);
            Assert.DoesNotContain(RuleDevice.LoadBySensorID(4002), d => d.RuleDefinitionID == mismatched);
        }

        [Fact]
        public async Task TriggeredRuleRunsEveryActionThenSavesTheResult()
        {
            AddSensor(4004, 2, 1);
            // Level 100 makes any reading trigger; 2.5 V is 50 %.
            long rule = Rule(1, 4004, (1, "100"));
            AddAction(rule, 1, (1, "First"), (3, "first@example.com"));
            AddAction(rule, 1, (1, "Second"), (3, "second@example.com"));
            using var sink = new SmtpSink();
            // ProcessRule is synchronous and runs on the thread pool while the sink's settings are
            // in place.
            await WithSmtp(sink, () => Task.Run(() => RulesEngine.ProcessRule(new List<SensorData> { Reading(4004, 2.5, 21) })));
            // Each action sends one mail, so two mails with both subjects show both actions ran.
            Assert.Equal(new[] { "First", "Second" }, sink.Received(2).Select(m => m.Header("Subject")).OrderBy(s => s));
            Assert.Single(Results(4004));
        }

        [Fact]
        public void ARuleWhoseTypeFailsToLoadIsSkippedAndTheOtherRulesAndReadingsStillRun()
        {
            AddSensor(4009, 2, 1);
            // Type 99 has no rule implementation to load; the type 1 rule must still run for both
            // readings.
            Rule(99, 4009);
            Rule(1, 4009, (1, "100"));
            RulesEngine.ProcessRule(new List<SensorData> { Reading(4009, 2.5, 21), Reading(4009, 2.4, 21) });
            Assert.Equal(2, Results(4009).Count);
        }

        [Fact]
        public void RuleAndActionLibrariesAreLoadedOnceForManyReadings()
        {
            AddSensor(4010, 2, 1);
            AddAction(Rule(1, 4010, (1, "100")), 2, (4, "4010"), (5, "3"));
            // Counts loaded assemblies named Express_Core_Rules. The first ProcessRule call runs
            // before measuring so the initial load is not counted.
            Func<int> loaded = () => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "Express_Core_Rules");
            RulesEngine.ProcessRule(new List<SensorData> { Reading(4010, 2.5, 21) });
            int before = loaded();
            RulesEngine.ProcessRule(new List<SensorData> { Reading(4010, 2.5, 21), Reading(4010, 2.4, 21) });
            // A second batch of two readings must not load another copy.
            Assert.Equal(before, loaded());
            // One result from the first call plus two from the second.
            Assert.Equal(3, Results(4010).Count);
        }

        [Fact]
        public async Task SendEmailMailsTitleAndBodyToEachRecipientThroughTheSmtpSettings()
        {
            AddSensor(4005, 2, 1);
            long rule = Rule(1, 4005, (1, "50"));
            // The recipients are stored in the action parameter in the encoded form SendEmail
            // produces.
            string recipients = SendEmail.EncodeRecipientList(new List<UserProfile> { new UserProfile { Email = "ann@example.com" }, new UserProfile { Email = "bob@example.com" } });
            AddAction(rule, 1, (1, "Battery low"), (2, "Please check"), (3, recipients));
            using var sink = new SmtpSink();
            // 2.2 V maps to 20 %, which is at or below the level of 50.
            await WithSmtp(sink, () => Task.Run(() => RulesEngine.ProcessRule(new List<SensorData> { Reading(4005, 2.2, 21) })));

            // Two mails whose recipients together are exactly the two addresses.
            List<SmtpSink.Mail> mails = sink.Received(2);
            Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, mails.SelectMany(m => m.To).OrderBy(t => t));
            foreach (SmtpSink.Mail mail in mails)
            {
                Assert.Equal("Battery low", mail.Header("Subject"));
                // The body is the action's text followed by the rule result message for sensor
                // 4005 at 20 % battery.
                Assert.StartsWith("Please check    SensorID: 4005  Battery:  20 ", mail.Body);
                Assert.Contains("\"Express Rules\" <rules@example.com>", mail.Header("From"));
                // The sink records the SMTP login, which must match the configured user and
                // password.
                Assert.Equal(("mailer", "s3cret"), (mail.User, mail.Password));
            }
        }

        [Fact]
        public async Task SettingsSendEmailMailsTheCredentialTestToTheSignedInUser()
        {
            using var sink = new SmtpSink();
            using var app = new WebApp();
            await app.SignInAsAdmin();
            // No sensor is involved; the settings action must answer with the literal "Sent".
            await WithSmtp(sink, async () => Assert.Equal("Sent", await app.PostString("/Settings/SendEmail")));
            SmtpSink.Mail mail = sink.Received(1).Single();
            Assert.Equal(new[] { WebApp.AdminEmail }, mail.To);
            Assert.Equal("SMTP Credential Test", mail.Header("Subject"));
            Assert.Equal("Success", mail.Body);
        }

        [Fact]
        public void CommandControlUnitQueuesTheNewestClampedCommandPerOutputAndSendsIt()
        {
            AddSensor(4006, 12, 3);
            long rule = Rule(1, 4006, (1, "100"));
            // Traced through the expected rows, the second parameter picks the output, the third
            // the state and the fourth the time. Output 1 gets state 1 for 5, then state 2 for
            // 50000, clamped to 43200. Output 2 gets state 3 for -5, clamped to 0. Only the newest
            // command per output stays queued.
            AddAction(rule, 2, (4, "4006"), (5, "1"), (6, "1"), (7, "5"));
            AddAction(rule, 2, (4, "4006"), (5, "1"), (6, "2"), (7, "50000"));
            AddAction(rule, 2, (4, "4006"), (5, "2"), (6, "3"), (7, "-5"));
            using var gateway = GatewayHost.Connect();
            gateway.Send(GatewayLine(4006, 12, true, 2.5));

            // One command line per action arrives, including the one later replaced.
            List<string> sent = ReadCommands(gateway, 3, frame => true);
            Assert.True(GatewayHost.WaitFor(() => PendingCommand.LoadBySensorID(4006).Count == 2));
            // Sorted by the last character of the properties, which is the output number.
            var pending = PendingCommand.LoadBySensorID(4006).OrderBy(p => p.SerializedRecipientProperties.Last()).ToList();
            // Fields are output 1 state, output 2 state, output 1 time, output 2 time and output
            // number.
            Assert.Equal(new[] { "2|0|43200|0|1", "0|3|0|0|2" }, pending.Select(p => p.SerializedRecipientProperties));
            Assert.Equal(Monnit.Control_1Base.ControlFrame(4006, 2, 0, 43200, 0, (int)pending[0].QueueID), pending[0].CommandFrame);
            Assert.Equal(Monnit.Control_1Base.ControlFrame(4006, 0, 3, 0, 0, (int)pending[1].QueueID), pending[1].CommandFrame);
            Assert.True(pending.All(p => p.IsUrgent));
            // The first frame sent was the superseded output 1 command; the other two are the
            // queued ones in order.
            Assert.Equal(sent.Skip(1), pending.Select(p => Convert.ToHexString(p.CommandFrame)));
        }

        [Fact]
        public void CommandLocalAlertQueuesTheMessageFramesSendsThemAndKeepsTheElevenNewestGroupsWhole()
        {
            AddSensor(4007, 13, 4);
            // Seeds queue IDs 100–110, oldest first, with group 0 twenty minutes old. Even groups
            // get two frames and odd groups one, since the inner loop runs to (group + 1) % 2. The
            // 0xEE first byte lets the read filter tell these frames apart.
            for (int group = 0; group < 11; group++)
                for (int frame = 0; frame <= (group + 1) % 2; frame++)
                    new PendingCommand { SensorID = 4007, QueueID = 100 + group, CommandFrame = new byte[] { 0xEE, (byte)group, (byte)frame }, CreateDate = DateTime.UtcNow.AddMinutes(group - 20) }.Save();
            string text = "Tank 7 level is low: the pump is off, check the float switch.";
            AddAction(Rule(1, 4007, (1, "100")), 3, (4, "4007"), (8, "1"), (9, "0"), (10, "1"), (11, text));
            using var gateway = GatewayHost.Connect();
            gateway.Send(GatewayLine(4007, 13, true, 2.5));

            // Skips the seeded frames, which start with EE, and keeps the three alert frames.
            List<string> sent = ReadCommands(gateway, 3, frame => !frame.StartsWith("EE"));
            // Waits until the oldest seeded group, queue 100, has been removed.
            Assert.True(GatewayHost.WaitFor(() => PendingCommand.LoadBySensorID(4007).All(p => p.QueueID != 100)));
            var groups = PendingCommand.LoadBySensorID(4007).GroupBy(p => p.QueueID).ToDictionary(g => g.Key, g => g.ToList());
            // The new alert group got a queue ID below 100, unlike every seeded group.
            List<PendingCommand> alert = groups.Values.Single(g => g[0].QueueID < 100);
            Assert.Equal(sent, alert.Select(p => Convert.ToHexString(p.CommandFrame)));
            Assert.True(alert.All(p => p.IsUrgent && p.SerializedRecipientProperties == "True|False|False|True|"));
            // The text is split after its first 48 characters: the start is in the second frame
            // and the rest in the third.
            Assert.Contains(text.Substring(0, 48), Encoding.UTF8.GetString(alert[1].CommandFrame));
            Assert.Contains(text.Substring(48), Encoding.UTF8.GetString(alert[2].CommandFrame));
            // With the alert added, queue 100 is gone and 101–110 remain, eleven groups in all.
            Assert.Equal(Enumerable.Range(101, 10).Select(q => (long)q), groups.Keys.Where(q => q >= 100).OrderBy(q => q));
            // Each remaining group keeps all its frames. Queue 101 is group 1, so (101 − 99) % 2 +
            // 1 = 1 frame; queue 102 is group 2, so (102 − 99) % 2 + 1 = 2 frames.
            Assert.True(groups.Where(g => g.Key >= 100).All(g => g.Value.Count == (g.Key - 99) % 2 + 1));
        }

        [Fact]
        public void MissingRuleParametersTakeTheirDefaultsAndAnUnknownComparisonNeverTriggers()
        {
            AddSensor(4008, 2, 1);
            // No level parameter, so its default applies: 2.0 V (0 %) triggers and 2.5 V (50 %)
            // does not.
            Rule(1, 4008);
            // No comparison or datum parameter; with the defaults it triggers on both readings of
            // 21 against the value 21.
            Rule(2, 4008, (2, "21"), (5, "1"));
            // "!=" is not a comparison the engine evaluates as true, so this rule never triggers.
            Rule(2, 4008, (2, "21"), (3, "!="), (5, "1"), (6, "1"));
            // Taken before processing because the table keeps rows from other tests and runs.
            int before = BaseDBObject.LoadAll<MessageRuleResult>().Count;

            RulesEngine.ProcessRule(new List<SensorData> { Reading(4008, 2.0, 21), Reading(4008, 2.5, 21) });

            // Three new rows match the three triggered ones counted below, so non-triggering
            // evaluations added no rows here.
            Assert.Equal(3, BaseDBObject.LoadAll<MessageRuleResult>().Count - before);
            Assert.Single(Results(4008), m => m.StartsWith("SensorID: 4008  Battery:  0 "));
            Assert.Equal(2, Results(4008).Count(m => m.StartsWith("SensorID: 4008  Reading:  21   Time")));
        }
    }
}
