/*
 * Exercises the BACnet publishing path from end to end. Each test writes BACnetConfig settings,
 * inserts sensors in the 5000-5999 range and starts the plug-ins through PluginHelper.Instance. It
 * then pushes SensorMessage batches into the helper's handler as gateway 5000 would, and reads
 * points on the published DeviceObject by their "sensorID:Name" object names. Settings and sensors
 * must be in place before StartPlugins, because points are built at start: a sensor added later
 * shows only after a restart. The constructor snapshots every setting a test touches, and Dispose
 * stops the plug-ins, restores that snapshot and deletes the test sensors.
 */
using System;
using System.Collections.Generic;
using System.IO.BACnet;
using System.IO.BACnet.Storage;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BACnet_Core.Models;
using BaCSharp;
using Express_Core.Models;
using Express_Core_Interfaces;
using Monnit;
using Monnit.Mine;
using RedefineImpossible;
using Xunit;
using Sensor = Express_Core.Models.Sensor;

namespace Express_Core.Tests
{
    /// <summary>
    /// The BACnet plug-in as the program joins it: loaded from Express_Core.dll by its Plugin row, fed the
    /// database's sensors and the gateways' readings; the published device is read through BacnetActivity.
    /// </summary>
    public class BACnetTests : IDisposable
    {
        /// <summary>
        /// Per-sensor point switches. When a setting is "True", every sensor gets a point with that
        /// suffix ("Battery" for BatteryLevel). The first test shows a posted "true" or "on" stored
        /// as "True", and a field left out of the post stored as "False".
        /// </summary>
        private static readonly string[] Flags = { "BatteryLevel", "SignalStrength", "State" };
        /// <summary>
        /// Every setting a test here may change. The constructor saves these values and Dispose
        /// writes them back, so any new key a test sets must be added to this list.
        /// </summary>
        private static readonly string[] Keys = { "BACnet", "BatteryLevel", "SignalStrength", "State", "NodeID", "DeviceName", "Port" };
        /// <summary>
        /// Values from BACnetConfig.FindValue as found before the test, keyed as in Keys; Dispose
        /// writes them back unchanged.
        /// </summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        /// <summary>
        /// EnablePlugins lives in ConfigData, a different store from BACnetConfig. The restart test
        /// flips it, so it is saved and restored separately.
        /// </summary>
        private readonly string enablePlugins;

        public BACnetTests()
        {
            // The test database must exist before any setting is read from it.
            TestDb.Ensure();
            foreach (string key in Keys)
                saved[key] = BACnetConfig.FindValue(key);
            enablePlugins = ConfigData.FindValue("EnablePlugins");
            // Gives the plug-in helper Sensor.LoadAllForPlugin as its way to load sensors, so the
            // rows inserted by AddSensor are the sensors a started plug-in sees.
            PluginHelper.Instance.LoadSensorMethod = Sensor.LoadAllForPlugin;
        }

        public void Dispose()
        {
            // The engine is stopped first, so no running plug-in sees settings change or sensors
            // vanish while they are restored and deleted.
            Plugin.StopPlugins();
            // Writes back every saved BACnet setting, including the ones a test blanked.
            foreach (var pair in saved)
                BACnetConfig.SetAppSettings(pair.Key, pair.Value);
            ConfigData.SetAppSettings("EnablePlugins", enablePlugins);
            // Deletes every sensor these tests inserted. Sensor 5999 in the batch test is only a
            // reading and never gets a row.
            Database.ExecuteNonQuery("DELETE FROM Sensor WHERE SensorID BETWEEN 5000 AND 5999;");
        }

        /// <summary>
        /// Turns all three point switches on or off together with the given text, "True" or
        /// "False".
        /// </summary>
        private static void SetFlags(string value)
        {
            foreach (string flag in Flags)
                BACnetConfig.SetAppSettings(flag, value);
        }

        /// <summary>
        /// The application decides which value points the sensor gets. For example, Temperature
        /// gives an "id:Temperature" analog point, and DryContact gives an "id:Dry_Contact"
        /// BinaryInput.
        /// </summary>
        private static void AddSensor(long id, SensorApplications application)
        {
            new Sensor
            {
                SensorID = id, ApplicationID = (long)application, SensorName = "BACnet " + id, ReportInterval = 120,
                ActiveStateInterval = 120, MinimumCommunicationFrequency = 250, LastCommunicationDate = new DateTime(2099, 1, 1)
            }.ForceInsert();
        }

        /// <summary>
        /// Builds one reading with voltage 3.1, signal strength -70 and state 2. Each extra
        /// argument becomes one Datum in order, which is why two-value applications pass two
        /// values.
        /// </summary>
        private static SensorMessage Reading(long id, SensorApplications application, DateTime date, params object[] data)
        {
            var message = new SensorMessage { SensorID = (uint)id, ProfileID = (int)application, MessageDate = date, Voltage = 3.1, SignalStrength = -70, State = 2 };
            foreach (object datum in data)
                message.Data.Add(new Datum { Data = datum });
            return message;
        }

        /// <summary>
        /// Delivers the batch through the helper's sensor-message handler with a null sender and
        /// gateway id 5000, the same way a gateway's readings arrive.
        /// </summary>
        private static void Send(params SensorMessage[] messages)
        {
            PluginHelper.Instance.Handle_SensorMessage(null, new SensorMessagesEventArgs { SensorMessages = messages.ToList(), GatewayID = 5000 });
        }

        /// <summary>
        /// Finds a point by object name on the given device, or on the currently published one if
        /// none is given. It returns null when no point has that name. SingleOrDefault throws when
        /// the name matches more than one object, and the cast throws when the point has another
        /// type.
        /// </summary>
        private static T Point<T>(string name, DeviceObject device = null) where T : BaCSharpObject
        {
            return (T)(device ?? BacnetActivity.Device).ObjectsList.SingleOrDefault(o => o.PROP_OBJECT_NAME == name);
        }

        /// <summary>
        /// Reads the IN_ALARM bit of the point's status flags. The tests expect it set on a point
        /// that has had no reading, and cleared once a reading has set its value.
        /// </summary>
        private static bool InAlarm(BaCSharpObject point)
        {
            return point.PROP_STATUS_FLAGS.GetBit((byte)System.IO.BACnet.BacnetStatusFlags.STATUS_FLAG_IN_ALARM);
        }

        [Fact]
        public async Task SettingsPostedOnTheBACnetPageAreStoredAndReadByTheEngine()
        {
            // BatteryLevel and State start off and SignalStrength starts on, so the post below
            // must turn two switches on and the omitted one off.
            SetFlags("False");
            BACnetConfig.SetAppSettings("SignalStrength", "True");
            using (var app = new WebApp())
            {
                await app.SignInAsAdmin();
                // Arguments are name,value pairs. "true" and "on" are both expected to count as
                // set, while SignalStrength, which is not posted, must end up "False".
                var response = await app.Post("/BACnet/ConfigEdit", "BACnet", "true", "BatteryLevel", "true", "State", "on");
                // The controller is expected to answer a saved edit with a redirect.
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            }
            // Reads the settings straight from the store, not back through the page.
            var stored = BACnetConfig.LoadAll().ToDictionary(c => c.Key, c => c.Value);
            Assert.Equal(new[] { "True", "True", "False", "True" }, new[] { stored["BACnet"], stored["BatteryLevel"], stored["SignalStrength"], stored["State"] });

            AddSensor(5101, SensorApplications.Temperature);
            // Starting after the post shows that the engine uses the stored switches: the Battery
            // and State points exist and SignalStrength does not.
            Plugin.StartPlugins(PluginHelper.Instance);
            Assert.NotNull(Point<AnalogInput<float>>("5101:Battery"));
            Assert.NotNull(Point<AnalogInput<float>>("5101:State"));
            Assert.Null(Point<AnalogInput<float>>("5101:SignalStrength"));
        }

        [Fact]
        public void StartingThePluginsPublishesADeviceWithPointsForEverySensor()
        {
            SetFlags("True");
            // NodeID becomes the device instance, DeviceName its object name, and Port the port
            // BacnetActivity reports.
            BACnetConfig.SetAppSettings("NodeID", "5042");
            BACnetConfig.SetAppSettings("DeviceName", "Test BACnet");
            BACnetConfig.SetAppSettings("Port", "47900");
            AddSensor(5201, SensorApplications.Temperature);
            AddSensor(5202, SensorApplications.DryContact);

            Plugin.StartPlugins(PluginHelper.Instance);

            DeviceObject device = BacnetActivity.Device;
            Assert.NotNull(device);
            Assert.Equal(5042u, device.PROP_OBJECT_IDENTIFIER.instance);
            Assert.Equal("Test BACnet", device.PROP_OBJECT_NAME);
            Assert.Equal(47900, BacnetActivity.Port);
            // Before any reading arrives, every point is expected in alarm, whether it is a switch
            // point or the application point.
            foreach (string name in new[] { "5201:Battery", "5201:SignalStrength", "5201:State", "5201:Temperature", "5202:Battery", "5202:SignalStrength", "5202:State" })
                Assert.True(InAlarm(Point<AnalogInput<float>>(name)), name);
            // A DryContact sensor's application point is a BinaryInput, not an analog input.
            Assert.True(InAlarm(Point<BinaryInput>("5202:Dry_Contact")));
        }

        [Fact]
        public void ABatchOfReadingsSetsEachSensorsPointsFromItsNewestReading()
        {
            SetFlags("True");
            AddSensor(5211, SensorApplications.Temperature);
            AddSensor(5212, SensorApplications.DryContact);
            Plugin.StartPlugins(PluginHelper.Instance);
            // One time base for all readings, so that "newest" is decided by MessageDate alone.
            DateTime now = DateTime.UtcNow;

            // The batch mixes a reading for 5999, which has no sensor row, two readings for 5211
            // and one for 5212. The older 10.0 comes after the newer 25.5, so it must lose on
            // date, not on position in the list.
            Send(Reading(5999, SensorApplications.Temperature, now, 99.0),
                Reading(5211, SensorApplications.Temperature, now, 25.5),
                Reading(5211, SensorApplications.Temperature, now.AddMinutes(-1), 10.0),
                Reading(5212, SensorApplications.DryContact, now, true));

            // Voltage 3.1 shows as Battery 3.1 and state 2 as 2, but signal strength -70 is
            // expected as 50, so the engine converts that value rather than copying it.
            var expected = new Dictionary<string, float> { { "5211:Temperature", 25.5f }, { "5211:Battery", 3.1f }, { "5211:SignalStrength", 50f }, { "5211:State", 2f } };
            foreach (var pair in expected)
            {
                var point = Point<AnalogInput<float>>(pair.Key);
                Assert.Equal(pair.Value, point.internal_PROP_PRESENT_VALUE);
                Assert.False(InAlarm(point), pair.Key);
            }
            var contact = Point<BinaryInput>("5212:Dry_Contact");
            // A true contact reading publishes as present value 1.
            Assert.Equal(1u, contact.PROP_PRESENT_VALUE);
            Assert.False(InAlarm(contact));
        }

        [Fact]
        public async Task StoppingThePluginsStopsTheEngineAndALaterStartBuildsItAfresh()
        {
            // The web app is needed because here the engine is started and stopped only by posting
            // the Plugin row's edit.
            using var app = new WebApp();
            await app.SignInAsAdmin();
            AddSensor(5301, SensorApplications.Temperature);
            // Row 1 is the seeded BACnet plug-in row. Its fields are posted back unchanged, so
            // each post only restarts or stops the engine according to EnablePlugins.
            Plugin row = Plugin.Load(1);
            string[] row1 = { "PluginID", "1", "Name", row.Name, "Class", row.Class, "Path", row.Path, "Url", row.Url, "Svg", row.Svg };
            // With plug-ins enabled, the edit starts the engine and publishes a device.
            ConfigData.SetAppSettings("EnablePlugins", "true");
            await app.Post("/Plugin/ConfigurePlugin", row1);
            // The first device is kept so its points can still be read after that engine is gone.
            DeviceObject first = BacnetActivity.Device;
            Send(Reading(5301, SensorApplications.Temperature, DateTime.UtcNow, 21.5));
            Assert.Equal(21.5f, Point<AnalogInput<float>>("5301:Temperature", first).internal_PROP_PRESENT_VALUE);

            // Plug-ins disabled: the edit stops the engine and does not start it again.
            ConfigData.SetAppSettings("EnablePlugins", "false");
            await app.Post("/Plugin/ConfigurePlugin", row1);
            Assert.Null(BacnetActivity.Device);
            // With the engine stopped, the 30.0 reading must not reach the old device, whose point
            // keeps 21.5.
            Send(Reading(5301, SensorApplications.Temperature, DateTime.UtcNow, 30.0));
            Assert.Equal(21.5f, Point<AnalogInput<float>>("5301:Temperature", first).internal_PROP_PRESENT_VALUE);

            // A sensor added while the engine is stopped must appear after the next start, because
            // points are built at start.
            AddSensor(5302, SensorApplications.Temperature);
            ConfigData.SetAppSettings("EnablePlugins", "true");
            await app.Post("/Plugin/ConfigurePlugin", row1);
            DeviceObject second = BacnetActivity.Device;
            Assert.NotNull(second);
            // The restart builds a new device instead of reusing the stopped one, so 5301's point
            // starts again at 0 and in alarm.
            Assert.NotSame(first, second);
            var fresh = Point<AnalogInput<float>>("5301:Temperature");
            Assert.Equal(0f, fresh.internal_PROP_PRESENT_VALUE);
            Assert.True(InAlarm(fresh));
            Assert.NotNull(Point<AnalogInput<float>>("5302:Temperature"));
        }

        [Fact]
        public void WithFlagsOffAndNoDeviceSettingsOnlyApplicationPointsArePublishedOnTheDefaultDevice()
        {
            SetFlags("False");
            // With these three settings blank, the engine is expected to fall back to instance
            // 2010, the name "Express BACnet" and port 47808.
            foreach (string key in new[] { "NodeID", "DeviceName", "Port" })
                BACnetConfig.SetAppSettings(key, "");
            AddSensor(5401, SensorApplications.Temperature);

            Plugin.StartPlugins(PluginHelper.Instance);
            Send(Reading(5401, SensorApplications.Temperature, DateTime.UtcNow, 19.5));

            Assert.Equal(2010u, BacnetActivity.Device.PROP_OBJECT_IDENTIFIER.instance);
            Assert.Equal("Express BACnet", BacnetActivity.Device.PROP_OBJECT_NAME);
            Assert.Equal(47808, BacnetActivity.Port);
            // With every switch off, the sensor's only point is its application point.
            Assert.Equal(new[] { "5401:Temperature" }, BacnetActivity.Device.ObjectsList.Select(o => o.PROP_OBJECT_NAME).Where(n => n.StartsWith("5401:")));
            Assert.Equal(19.5f, Point<AnalogInput<float>>("5401:Temperature").internal_PROP_PRESENT_VALUE);
        }

        [Fact]
        public void TwoValueApplicationsPublishAndUpdateBothPoints()
        {
            SetFlags("False");
            // FirstAlertMinMaxAverage publishes Humidity and Temperature points.
            // Current_Zero_To_Twenty_Amp publishes AmpHours and AvgCurrent points named after the
            // application.
            AddSensor(5501, SensorApplications.FirstAlertMinMaxAverage);
            AddSensor(5502, SensorApplications.Current_Zero_To_Twenty_Amp);
            Plugin.StartPlugins(PluginHelper.Instance);

            // Each reading carries two values, matched to the points in order: 45.5 goes to
            // Humidity and 21.0 to Temperature, 12.5 to AmpHours and 3.25 to AvgCurrent.
            Send(Reading(5501, SensorApplications.FirstAlertMinMaxAverage, DateTime.UtcNow, 45.5, 21.0),
                Reading(5502, SensorApplications.Current_Zero_To_Twenty_Amp, DateTime.UtcNow, 12.5, 3.25));

            var expected = new Dictionary<string, float> { { "5501:Humidity", 45.5f }, { "5501:Temperature", 21f },
                { "5502:Current_Zero_To_Twenty_Amp-AmpHours", 12.5f }, { "5502:Current_Zero_To_Twenty_Amp-AvgCurrent", 3.25f } };
            foreach (var pair in expected)
            {
                var point = Point<AnalogInput<float>>(pair.Key);
                Assert.Equal(pair.Value, point.internal_PROP_PRESENT_VALUE);
                Assert.False(InAlarm(point), pair.Key);
            }
        }

        [Fact]
        public void TheBACnetServerGivesObjectIdentifiersAsObjectIdentifiers()
        {
            BACnetConfig.SetAppSettings("NodeID", "5043");
            AddSensor(5601, SensorApplications.Temperature);
            // Starts the BACnet server directly, without the plug-in, so its static storage and
            // device dictionary can be read.
            var server = new BacNetStartUp();
            server.startServer();
            try
            {
                // NodeID 5043, set above, becomes the device instance.
                var device = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, 5043);
                // BacNetDeviceDict maps a sensor id and point name to that point's object id.
                // Checking the device and one sensor point covers both kinds of object.
                foreach (BacnetObjectId id in new[] { device, BacNetStartUp.BacNetDeviceDict[5601]["Battery"] })
                {
                    // An array index of uint.MaxValue asks for the whole property rather than one
                    // element.
                    Assert.Equal(DeviceStorage.ErrorCodes.Good, BacNetStartUp.m_storage.ReadProperty(id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, uint.MaxValue, out IList<BacnetValue> value));
                    // The value must be the BacnetObjectId itself, compared as an object, not as a
                    // number or text.
                    Assert.Equal<object>(id, value.Single().Value);
                }
            }
            finally
            {
                // Stops the server even when an assertion fails, so later tests can start their
                // own.
                server.stopServer();
            }
        }
    }
}
