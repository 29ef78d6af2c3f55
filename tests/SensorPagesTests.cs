/*
 * Drives the sensor pages through the in-process web host as a signed-in admin. Each test checks
 * both the HTML responses and the database rows they leave behind. Add posts the manual-add form;
 * Form scrapes a page into the field set a browser would post; Submit posts that set back, so edit
 * tests can change a few fields and resubmit the rest unchanged. Command pages are checked through
 * PendingCommand rows, their serialized properties and frames, and in one test through the line
 * the gateway server writes. Each test uses its own sensor IDs, and Dispose only disposes the web
 * host.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Express_Core.Controllers;
using Express_Core.Models;
using RedefineImpossible;
using Xunit;

namespace Express_Core.Tests
{
    /// <summary>
    /// The sensor pages, used through the in-process host by a signed-in admin. Sign-in comes first,
    /// while there are no sensors (no licence), then sensors are added with the manual form.
    /// </summary>
    public class SensorPagesTests : IDisposable
    {
        /// <summary>
        /// One host and client per test, created after the gateway server is ensured.
        /// </summary>
        private readonly WebApp web;

        public SensorPagesTests()
        {
            // Commands are handed to the gateway server, which starts only while there are no sensors.
            GatewayHost.Ensure();
            web = new WebApp();
        }

        public void Dispose()
        {
            web.Dispose();
        }

        /// <summary>
        /// Posts the manual-add fields as name/value pairs and returns the response text; the
        /// caller must already be signed in. Type defaults to 1.
        /// </summary>
        private async Task<string> Add(long id, long application, long display, long type = 1)
        {
            return await web.PostString("/Sensor/ManualAddSensor", "SensorID", id.ToString(), "SensorName", "Sensor " + id,
                "ApplicationID", application.ToString(), "SensorTypeID", type.ToString(), "FirmwareVersion", "2.0.0.0",
                "GenerationType", "GEN2", "RadioBand", "900", "PowerSourceID", "1", "SensorDisplayID", display.ToString(),
                "ReportInterval", "10", "ActiveStateInterval", "5", "MinimumCommunicationFrequency", "25");
        }

        private async Task SignInAndAdd(long id, long application, long display, long type = 1)
        {
            await web.SignInAsAdmin();
            // On success the response names the added sensor.
            Assert.Contains("Success! Sensor: " + id, await Add(id, application, display, type));
        }

        private static Sensor Stored(long id)
        {
            // Returns null when the sensor does not exist, which the delete and licence tests
            // assert.
            return BaseDBObject.Load<Sensor>(id);
        }

        /// <summary>The fields a browser submits from the page's form (checked boxes, selected options).</summary>
        private async Task<Dictionary<string, string>> Form(string url)
        {
            string html = await web.GetString(url);
            var fields = new Dictionary<string, string>();
            // Tags are matched on their whole attribute text, so attribute order does not matter;
            // an input without a value attribute is stored as an empty string.
            foreach (Match m in Regex.Matches(html, "<input ([^>]*)>"))
            {
                string a = m.Groups[1].Value;
                var name = Regex.Match(a, "name=\"([^\"]+)\"");
                // A checkbox without "checked" is left out, as a browser leaves it out; a later
                // input with the same name overwrites an earlier one.
                if (name.Success && !(a.Contains("checkbox") && !a.Contains("checked")))
                    fields[name.Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(a, "value=\"([^\"]*)\"").Groups[1].Value);
            }
            // Only matches a select whose opening tag carries nothing but the name attribute.
            foreach (Match m in Regex.Matches(html, "<select name=\"([^\"]+)\">(.*?)</select>", RegexOptions.Singleline))
            {
                var option = Regex.Match(m.Groups[2].Value, "value=\"([^\"]*)\" selected");
                // Falls back to the first option when none is marked selected, as a browser does.
                fields[m.Groups[1].Value] = (option.Success ? option : Regex.Match(m.Groups[2].Value, "value=\"([^\"]*)\"")).Groups[1].Value;
            }
            return fields;
        }

        private async Task<string> Submit(string url, Dictionary<string, string> fields)
        {
            // Returns the body whatever the status code, so callers check the text.
            return await (await web.Client.PostAsync(url, new FormUrlEncodedContent(fields))).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task ListLinksEachSensorToItsPagesAndSetActiveActivates()
        {
            // Sensor 1001 uses application 2 and display 1; sensor 1002 uses application 76,
            // display 5 and type 6. The two get different sets of page links.
            await SignInAndAdd(1001, 2, 1);
            Assert.Contains("Success! Sensor: 1002", await Add(1002, 76, 5, 6));
            var s = Sensor.Load(1001);
            // Deactivated so the list offers setActive for it; 1002 stays active and gets none.
            s.IsActive = false;
            s.Save();

            string list = await web.GetString("/Sensor/SensorList");
            // The closing quote in each check keeps a link such as SensorEdit/1001 from matching a
            // longer ID.
            foreach (string page in new[] { "SensorEdit/1001", "SensorReadings/1001", "DeleteSensor/1001", "Calibrate/1001", "Control/1002", "Notify/1002", "InterfaceEdit/1002" })
                Assert.Contains("/Sensor/" + page + "\"", list);
            Assert.DoesNotContain("/Sensor/Control/1001\"", list);
            Assert.DoesNotContain("/Sensor/Calibrate/1002\"", list);
            Assert.Contains("setActive(1001)", list);
            Assert.DoesNotContain("setActive(1002)", list);

            Assert.Equal("Success!", await web.PostString("/Sensor/SetSensorActive/1001"));
            Assert.True(Stored(1001).IsActive);
        }

        [Fact]
        public async Task ManualAddStoresAndListsTheSensorAndReportsADuplicate()
        {
            await web.SignInAsAdmin();
            string page = await web.GetString("/Sensor/ManualAddSensor");
            // Every field Add posts must be present on the page.
            foreach (string input in new[] { "SensorID", "SensorName", "ApplicationID", "SensorTypeID", "FirmwareVersion", "GenerationType", "RadioBand", "PowerSourceID", "SensorDisplayID", "ReportInterval", "ActiveStateInterval", "MinimumCommunicationFrequency" })
                Assert.Contains("name=\"" + input + "\"", page);

            Assert.Contains("Success! Sensor: 2001 was added.", await Add(2001, 2, 2));
            var s = Stored(2001);
            // Stored values match the posted ones, and a new sensor starts active.
            Assert.Equal(("Sensor 2001", 2L, 2L, 10.0, 5.0, true), (s.SensorName, s.ApplicationID, s.SensorDisplayID, s.ReportInterval, s.ActiveStateInterval, s.IsActive));
            Assert.Contains("Sensor 2001", await web.GetString("/Sensor/SensorList"));

            // The same ID again is refused, and the stored display stays 2 rather than the
            // resubmitted 1.
            Assert.Contains("Error: Sensor - 2001", await Add(2001, 2, 1));
            Assert.Equal(2L, Stored(2001).SensorDisplayID);
        }

        [Fact]
        public async Task AddByIdAndCheckCodeIsRefusedWithoutLicence()
        {
            await web.SignInAsAdmin();
            // The check code is computed to be valid, so the refusal comes from the licence limit,
            // and nothing is stored.
            Assert.Equal("Max Sensors Reached", await web.GetString("/Sensor/AddSensor?id=3001&Type=0&checkcode=" + ExpressUtil.CheckDigit(3001)));
            Assert.Null(Stored(3001));
        }

        [Fact]
        public void CheckDigitRules()
        {
            Assert.Equal("DCJH", ExpressUtil.CheckDigit(12345));
            Assert.Equal("AAAB", ExpressUtil.CheckDigit(1));
            Assert.True(ExpressUtil.ValidateCheckDigit(12345, "DCJH"));
            // Characters in front of the four-letter code are accepted, here and by
            // ReverseCheckDigit below.
            Assert.True(ExpressUtil.ValidateCheckDigit(12345, "XXDCJH"));
            Assert.False(ExpressUtil.ValidateCheckDigit(12345, "DCJI"));
            // Empty or shorter codes fail validation, and reversing a three-letter code yields 0.
            Assert.False(ExpressUtil.ValidateCheckDigit(12345, ""));
            Assert.False(ExpressUtil.ValidateCheckDigit(12345, "DC"));
            Assert.Equal(12345, ExpressUtil.ReverseCheckDigit("DCJH"));
            Assert.Equal(12345, ExpressUtil.ReverseCheckDigit("XXDCJH"));
            Assert.Equal(0, ExpressUtil.ReverseCheckDigit("DCJ"));
        }

        [Fact]
        public async Task EditSavesSettingsClampsLinkModeAndRefusesNonNumericThresholds()
        {
            await SignInAndAdd(4001, 2, 1);
            var form = await Form("/Sensor/SensorEdit/4001");
            // Checks the scrape found the Hysteresis input, so it is posted back with the other
            // fields.
            Assert.Contains("Hysteresis", form.Keys);

            // Field names are the ones the page renders, in their own casing, not the model
            // property names.
            form["sensorname"] = "Renamed";
            Assert.Contains("Sensor Edit Success", await Submit("/Sensor/SensorEdit/4001", form));

            form["sensordisplayid"] = "2";
            form["heartBeat"] = "20";
            form["awareStateHeartBeat"] = "3";
            form["failedTransmissionsBeforeLinkMode"] = "15";
            form["MinimumThreshold"] = "5";
            form["MaximumThreshold"] = "40";
            // Changing display, heartbeats, link mode and thresholds reports Pending rather than
            // Success. The link-mode value 15 is stored as Recovery 10.
            Assert.Contains("Sensor Edit Pending", await Submit("/Sensor/SensorEdit/4001", form));
            var s = Stored(4001);
            Assert.Equal(("Renamed", 2L, 20.0, 3.0, 10, 5L, 40L), (s.SensorName, s.SensorDisplayID, s.ReportInterval, s.ActiveStateInterval, s.Recovery, s.MinimumThreshold, s.MaximumThreshold));

            form["failedTransmissionsBeforeLinkMode"] = "-3";
            await Submit("/Sensor/SensorEdit/4001", form);
            // A negative value becomes 0 for both Recovery and RetryCount.
            Assert.Equal((0, 0), (Stored(4001).Recovery, Stored(4001).RetryCount));

            form["MinimumThreshold"] = "low";
            // A non-numeric threshold re-renders the edit form with an error and leaves the stored
            // threshold at 5.
            string refused = await Submit("/Sensor/SensorEdit/4001", form);
            Assert.Contains("must be numeric", refused);
            Assert.Contains("name=\"sensorname\"", refused);
            Assert.Equal(5L, Stored(4001).MinimumThreshold);
        }

        [Fact]
        public async Task DeleteRemovesTheSensor()
        {
            await SignInAndAdd(5001, 2, 1);
            // The client does not follow the redirect, so its status is checked directly.
            var response = await web.Client.GetAsync("/Sensor/DeleteSensor/5001");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Null(Stored(5001));
            Assert.DoesNotContain("Sensor 5001", await web.GetString("/Sensor/SensorList"));
        }

        [Fact]
        public async Task ReadingsShowTheNewestAndLoadOlderOnes()
        {
            await SignInAndAdd(6001, 2, 1);
            var start = DateTime.UtcNow.Date.AddDays(-1);
            // 105 readings, one minute apart from the start of yesterday, with data 1000 to 1104
            // so each row can be identified.
            for (int i = 0; i < 105; i++)
            {
                var message = new Monnit.Mine.SensorMessage { SensorID = 6001, ProfileID = 2, MessageDate = start.AddMinutes(i), SignalStrength = -60, Voltage = 3.0 };
                message.Data.Add(new Monnit.Datum { Description = "Temperature", Data = 1000 + i });
                new DataMessage(message, 1, Sensor.Load(6001)).Save();
            }

            string page = await web.GetString("/Sensor/SensorReadings/6001");
            var dates = Regex.Matches(page, "data-date=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(100, dates.Count);
            // Newest first: 1104 appears before 1005, and the five oldest, 1000–1004, are left
            // out.
            Assert.True(page.IndexOf("<td>1104 ") < page.IndexOf("<td>1005 "));
            Assert.DoesNotContain("<td>1004 ", page);

            // Asks for 20 readings older than the last one shown (1005). Only five exist, so five
            // rows come back, 1004 among them and 1005 not.
            string older = await web.GetString("/Sensor/LoadSensorReadings?id=6001&location=bottom&count=20&messagedate=" + WebUtility.UrlEncode(dates.Last()));
            Assert.Equal(5, Regex.Matches(older, "<tr ").Count);
            Assert.Contains("<td>1004 ", older);
            Assert.DoesNotContain("<td>1005 ", older);
            // Nothing is older than the first reading, so the endpoint answers "Nothing".
            Assert.Equal("Nothing", await web.GetString("/Sensor/LoadSensorReadings?id=6001&location=bottom&count=20&messagedate=" + WebUtility.UrlEncode(start.ToString("yyyy-MM-dd HH:mm:ss.fff"))));
        }

        [Fact]
        public async Task CalibrateTakesCelsiusOrFahrenheitQueuesAFrameAndRefusesBadValues()
        {
            await SignInAndAdd(7001, 2, 1);
            Assert.Contains("name=\"actual\"", await web.GetString("/Sensor/Calibrate/7001"));

            // 77 °F is 25 °C, stored as 250 in tenths of a degree, and one calibration frame for
            // 25.0 is queued.
            Assert.Equal("Success", await web.PostString("/Sensor/SensorCalibrate/7001", "actual", "77", "tempScale", "F"));
            Assert.Equal(250L, Stored(7001).Calibration1);
            Assert.Equal(Monnit.TemperatureBase.CalibrateFrame(7001, 25.0), PendingCommand.LoadBySensorID(7001).Single().CommandFrame);
            Assert.Equal("Success", await web.PostString("/Sensor/SensorCalibrate/7001", "actual", "21.5", "tempScale", "C"));
            Assert.Equal(215L, Stored(7001).Calibration1);

            // An out-of-range value, 301 °C, and a non-number are both refused.
            Assert.NotEqual("Success", await web.PostString("/Sensor/SensorCalibrate/7001", "actual", "301", "tempScale", "C"));
            Assert.NotEqual("Success", await web.PostString("/Sensor/SensorCalibrate/7001", "actual", "warm", "tempScale", "C"));
            // Only the two accepted calibrations queued frames.
            Assert.Equal(2, PendingCommand.LoadBySensorID(7001).Count);
        }

        [Fact]
        public async Task RefusedCalibrationIsNotSavedByTheNextEdit()
        {
            await SignInAndAdd(7101, 2, 1);
            Assert.Equal("Success", await web.PostString("/Sensor/SensorCalibrate/7101", "actual", "20", "tempScale", "C"));
            await web.PostString("/Sensor/SensorCalibrate/7101", "actual", "400", "tempScale", "C");
            var form = await Form("/Sensor/SensorEdit/7101");
            form["sensorname"] = "Edited";
            await Submit("/Sensor/SensorEdit/7101", form);
            // The edit form carries the last accepted calibration, 20 °C stored as 200, not the
            // refused 400.
            Assert.Equal(200L, Stored(7101).Calibration1);
        }

        [Fact]
        public async Task ControlQueuesAFrameForTheGatewayAndClearsHistoryAndCommands()
        {
            // Opened before the command is posted, so the command line can be read from it below.
            using var gateway = GatewayHost.Connect();
            await SignInAndAdd(8001, 12, 3);
            Assert.Contains("name=\"Relay\"", await web.GetString("/Sensor/Control/8001"));

            var response = await web.Post("/Sensor/Control/8001", "Relay", "1", "State", "2", "Time", "60");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var command = PendingCommand.LoadBySensorID(8001).Single();
            // Relay 1, state 2 and time 60 fill the first, third and fifth fields; relay 2's state
            // and time stay 0.
            Assert.Equal("2|0|60|0|1", command.SerializedRecipientProperties);
            Assert.Equal(Monnit.Control_1Base.ControlFrame(8001, 2, 0, 60, 0, (int)command.QueueID), command.CommandFrame);
            Assert.True(Stored(8001).PendingActionControlCommand);
            string line;
            // Skips lines until one contains a command, or until the connection ends.
            do { line = gateway.ReadLine(); } while (line != null && !line.Contains("\"command\""));
            Assert.Contains(Convert.ToHexString(command.CommandFrame), line);

            // Two results for device 8001 (one queued and undelivered, one sent) and one queued
            // result for device 9999.
            Database.ExecuteNonQuery("INSERT INTO RuleActionResult (SensorID, SentToDeviceID, Delivered, Status, NotificationDate) VALUES (1, 8001, 0, 'Queued', UTC_TIMESTAMP()), (2, 8001, 1, 'Sent', UTC_TIMESTAMP()), (3, 9999, 0, 'Queued', UTC_TIMESTAMP());");
            Assert.Equal("/Sensor/Control/8001", (await web.Client.GetAsync("/Sensor/ClearPendingControlHistory?sensorID=8001")).Headers.Location.OriginalString);
            var rows = Database.ExecuteQuery("SELECT SensorID, Delivered, Status FROM RuleActionResult ORDER BY SensorID").Tables[0].Rows;
            // Only the undelivered result for 8001 becomes delivered and Cancelled; the sent one
            // and the other device's row are unchanged.
            Assert.Equal(new[] { "1 True Cancelled", "2 True Sent", "3 False Queued" }, rows.Cast<DataRow>().Select(r => r[0] + " " + Convert.ToBoolean(r[1]) + " " + r[2]));

            // Removes every pending command of the sensor.
            Assert.Equal("Success", await web.GetString("/Sensor/clearActionControlCommands/8001"));
            Assert.Empty(PendingCommand.LoadBySensorID(8001));
        }

        [Fact]
        public async Task ControlClampsTheTimeAndSendsRelayTwoAsTimeout()
        {
            await SignInAndAdd(8101, 76, 5);
            // Relay 2 puts its state in the second field and its time, 50000 clamped to 43200, in
            // the fourth.
            await web.Post("/Sensor/Control/8101", "Relay", "2", "State", "1", "Time", "50000");
            // A negative time is clamped to 0.
            await web.Post("/Sensor/Control/8101", "Relay", "1", "State", "1", "Time", "-5");
            Assert.Equal(new[] { "0|1|0|43200|2", "1|0|0|0|1" }, PendingCommand.LoadBySensorID(8101).OrderBy(c => c.PendingCommandID).Select(c => c.SerializedRecipientProperties));
        }

        [Fact]
        public void QueueIdsRunFrom1To255ThenWrap()
        {
            // 256 calls for a sensor ID used nowhere else in these tests, so its sequence starts
            // from the beginning.
            var ids = Enumerable.Range(0, 256).Select(i => SensorController.GetNextQueueID(987654321)).ToList();
            // The first 255 calls give 1 to 255, and the 256th wraps back to 1 rather than 0.
            Assert.Equal(Enumerable.Range(1, 255), ids.Take(255));
            Assert.Equal(1, ids[255]);
        }

        [Fact]
        public async Task LocalAlertMessageQueuesUrgentFrames()
        {
            await SignInAndAdd(9001, 13, 4);
            Assert.Contains("/Sensor/CreateLocalNotifyMessage/9001", await web.GetString("/Sensor/Notify/9001"));
            Assert.Equal("Success", await web.PostString("/Sensor/CreateLocalNotifyMessage/9001"));
            var commands = PendingCommand.LoadBySensorID(9001);
            Assert.NotEmpty(commands);
            // Every queued frame must be urgent and non-empty.
            Assert.All(commands, c => Assert.True(c.IsUrgent && c.CommandFrame.Length > 0));
            Assert.True(Stored(9001).PendingActionControlCommand);

            Assert.Contains("Success! Sensor: 9002", await Add(9002, 2, 1));
            // Sensor 9002 uses application 2, for which the action answers "Unauthorized".
            Assert.Equal("Unauthorized", await web.PostString("/Sensor/CreateLocalNotifyMessage/9002"));
        }

        [Fact]
        public async Task InterfaceSettingsAreSavedOnTheGateway()
        {
            await SignInAndAdd(10001, 2, 1, 6);
            // Interface settings are stored on a gateway row linked to the sensor through its
            // SensorID.
            new Express_Core.Models.Gateway { GatewayID = 10002, Name = "PoE gateway", SensorID = 10001 }.ForceInsert();
            var form = await Form("/Sensor/InterfaceEdit/10001");
            // Each space-separated name=value pair overwrites or adds one form field; none of the
            // values contains a space or a second '='.
            foreach (string pair in "SingleQueueExpiration=120 SNMPInterface1Active=true SNMPInterfaceAddress1=10.0.0.5 SNMPInterfacePort1=161 SNMPTrap1Active=true SNMPTrapPort1=162 ModbusInterfaceActive=true ModbusInterfacePort=502 NTPInterfaceActive=true NTPServerIP=10.0.0.1 HTTPInterfaceActive=true HTTPServiceTimeout=15".Split(' '))
                form[pair.Split('=')[0]] = pair.Split('=')[1];
            // The response re-renders the page with the saved address filled in.
            Assert.Contains("name=\"SNMPInterfaceAddress1\" value=\"10.0.0.5\"", await Submit("/Sensor/InterfaceEdit/10001", form));

            var g = Express_Core.Models.Gateway.Load(10002);
            // Each posted value is read back from the gateway row as its numeric or boolean type.
            Assert.Equal((120.0, true, "10.0.0.5", 161, true, 162, true, 502, true, "10.0.0.1", true, 15.0),
                (g.SingleQueueExpiration, g.SNMPInterface1Active, g.SNMPInterfaceAddress1, g.SNMPInterfacePort1, g.SNMPTrap1Active, g.SNMPTrapPort1,
                 g.ModbusInterfaceActive, g.ModbusInterfacePort, g.NTPInterfaceActive, g.NTPServerIP, g.HTTPInterfaceActive, g.HTTPServiceTimeout));
        }
    }
}
