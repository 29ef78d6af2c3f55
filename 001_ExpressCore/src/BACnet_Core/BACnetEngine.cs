/*
 * Publishes each sensor known to the plugin host as BACnet input objects on one local BACnet
 * device, and keeps their present values current from incoming sensor messages. StartPlugin reads
 * the device settings, creates the device, has CreateBACnetObjects build the objects and a lookup
 * table for every sensor, and then starts the BACnet activity on the chosen port. While the plugin
 * runs, ProcessData takes each batch of sensor messages, keeps the newest message per sensor and
 * passes it to SetPresentValues, which finds the matching objects by sensor ID and point key and
 * writes the reading. The device and the sensor-to-object table are static fields shared by all
 * these methods, so objects must be created before any update can find them. StopPlugin
 * unsubscribes, clears both fields and stops the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Express_Core_Interfaces;
using Monnit.Mine;
using System.IO.BACnet;
using BACnet_Core.Models;
using RedefineImpossible;
using Express_Core;
using BaCSharp;

namespace BACnet_Core
{
    /// <summary>
    /// The host calls StartPlugin and StopPlugin. ProcessData is subscribed to sensor messages only
    /// between those two calls.
    /// </summary>
    public class BACnetEngine : IExpressPlugin
    {
        /// <summary>
        /// This is the one BACnet device that owns every object created here. It is set in
        /// StartPlugin and set to null in StopPlugin, and because it is static it is shared by
        /// every instance of the class.
        /// </summary>
        static DeviceObject BACnetDevice;
        /// <summary>
        /// Maps a sensor ID to that sensor's objects, keyed by point name such as "Battery" or
        /// "Temperature". CreateBACnetObjects fills the table and SetPresentValues reads it, so a
        /// key must be spelled the same way in both places. If it is not, the update lookup throws,
        /// and the error is logged and the message dropped.
        /// </summary>
        static Dictionary<long, Dictionary<string, BaCSharpObject>> BacNetDeviceDict;

        public void StartPlugin(PluginHelper helper)
        {
            try
            {
                // The subscription comes before the device and table are built. A message that
                // arrives in that gap finds a null table in SetPresentValues, and the resulting
                // exception is logged there.
                PluginHelper.Instance.SensorMessage += new EventHandler<SensorMessagesEventArgs>(ProcessData);

                // An empty or missing NodeID gives device instance 2010. Any other value is
                // converted from its text to an unsigned number.
                uint id = String.IsNullOrEmpty(BACnetConfig.FindValue("NodeID")) ? 2010 : BACnetConfig.FindValue("NodeID").ToUInt();
                // An empty or missing DeviceName gives "Express BACnet". The chosen name goes into
                // both of the constructor's name arguments.
                string name = String.IsNullOrEmpty(BACnetConfig.FindValue("DeviceName")) ? "Express BACnet" : BACnetConfig.FindValue("DeviceName");
                // A non-numeric Port throws here. The exception is caught below, where the plugin
                // unsubscribes and passes it on, so the caller knows the device never started.
                int port = String.IsNullOrEmpty(BACnetConfig.FindValue("Port")) ? 47808 : Int32.Parse(BACnetConfig.FindValue("Port"));
                // The device and table are built again on each start. A restart after StopPlugin
                // therefore rebuilds every object from the current sensor list and configuration
                // flags.
                BACnetDevice = new DeviceObject(id, name, name, true);
                BacNetDeviceDict = new Dictionary<long, Dictionary<string, BaCSharpObject>>();

                // Objects are added in the order the host lists its sensors. That order decides
                // each object's instance number, as described at CreateBACnetObjects.
                CreateBACnetObjects(PluginHelper.Instance.GetSensorList());

                // This runs only after every sensor object has been added to the device.
                BACnetDevice.Cli2Native();
                // Starts serving the device on the port chosen above. The default 47808 is the
                // standard BACnet/IP UDP port.
                BacnetActivity.StartActivity(BACnetDevice, port);

                Console.WriteLine("BACnet Client Started");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error" + ex.Message);
                // A newly built delegate still removes the earlier subscription, because delegates
                // compare equal when they point at the same method on the same instance.
                PluginHelper.Instance.SensorMessage -= new EventHandler<SensorMessagesEventArgs>(ProcessData);
                // A bare throw keeps the original stack trace, so the host sees why the start
                // failed.
                throw;
            }
        }

        public void StopPlugin()
        {
            try
            {
                // Unsubscribing first stops new batches from reaching ProcessData while the shared
                // state is torn down.
                PluginHelper.Instance.SensorMessage -= new EventHandler<SensorMessagesEventArgs>(ProcessData);
                // The table and device are cleared before the activity stops. A message handled in
                // between fails its lookup and is logged and dropped.
                BacNetDeviceDict = null;
                BACnetDevice = null;

                // The activity stops last. Any exception from these steps is only written to the
                // console and is not passed on to the caller.
                BacnetActivity.StopActivity();

                Console.WriteLine("BACnet Client Stopped");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error" + ex.Message);
            }
        }

        /// <summary>
        /// Handles one batch from the host's SensorMessage event. A batch may hold several messages
        /// for the same sensor, so they are reduced to one per sensor and only the latest reading
        /// is written.
        /// </summary>
        public void ProcessData(object sender, SensorMessagesEventArgs e)
        {
            // Keyed by sensor ID. For each sensor it holds the newest message seen so far in this
            // batch.
            Dictionary<long, SensorMessage> smMessage = new Dictionary<long, SensorMessage>();

            foreach (SensorMessage message in e.SensorMessages)
            {
                if (!smMessage.ContainsKey(message.SensorID))
                {
                    smMessage.Add(message.SensorID, message);
                }
                else
                {
                    // Only a strictly later MessageDate replaces the kept message, so on equal
                    // dates the earlier one in the batch wins. Example: for sensor 5 dated 10:00,
                    // 10:05 and 10:05, the first 10:05 message is kept.
                    if (smMessage[message.SensorID].MessageDate < message.MessageDate)
                    {
                        smMessage[message.SensorID] = message;
                    }
                }
            }


            // Each kept message is written on its own. SetPresentValues catches its own errors, so
            // one failing message does not stop the others in the batch.
            foreach (var message in smMessage.Values.ToList())
                SetPresentValues(message);
        }

        /// <summary>
        /// Writes one message into its sensor's objects. It first writes the three optional points,
        /// under the same configuration flags that controlled their creation, and then uses the
        /// profile switch to write the reading itself. Each write clears the in-alarm status flag
        /// that creation set, so a point shows as in alarm until its first reading arrives.
        /// </summary>
        public static void SetPresentValues(SensorMessage message)
        {
            try
            {            
                // The flag is read again for every message. If it was off when the objects were
                // created and is on now, the "Battery" key is missing. The lookup then throws, and
                // nothing later in this message is written.
                if (BACnetConfig.FindValue("BatteryLevel").ToBool())
                {
                    // The cast expects a float analog input, which is the type CreateBACnetObjects
                    // stores under this key. Both places must keep the same object type for each
                    // key.
                    AnalogInput<float> battInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Battery"];
                    // The voltage is only converted to float. It gets none of the scaling applied
                    // to limits at creation.
                    battInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Voltage);
                    battInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                }
                if (BACnetConfig.FindValue("SignalStrength").ToBool())
                {
                    AnalogInput<float> signalInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["SignalStrength"];
                    // The result of SignalStrengthPercent is written as a float, to match the
                    // percent units given to this object at creation.
                    signalInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.SignalStrengthPercent());
                    signalInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                }
                if (BACnetConfig.FindValue("State").ToBool())
                {
                    AnalogInput<float> stateInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["State"];
                    // The message's State is converted to float for an object created without
                    // units.
                    stateInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.State);
                    stateInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                }

                // The point to update is chosen by the message's ProfileID, while creation chose
                // by the sensor's ApplicationID. A reading is written only when these lead to the
                // same case and key. A profile not listed here writes only the optional points.
                switch (message.ProfileID)
                {
                    case (int)SensorApplications.DC_Voltage_1V:
                        AnalogInput<float> voltInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["DC_Voltage_1V"];
                        // Data[0] holds the single reading for this type. A message with no Data
                        // entries throws here, and the error is logged with the optional points
                        // already written.
                        voltInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        voltInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.Temperature:
                        AnalogInput<float> tempInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Temperature"];
                        // The key must match the one used for plain temperature sensors at
                        // creation. The reading is written unscaled, as a float.
                        tempInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        tempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.DryContact:
                        BinaryInput dryInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Dry_Contact"];
                        // A binary point takes the reading converted to a boolean and then to 1
                        // for true or 0 for false. A value that cannot be converted to a boolean
                        // throws and is logged.
                        dryInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        dryInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.WaterDetection:
                        BinaryInput waterInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Water_Detection"];
                        waterInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        waterInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.Activity_Detection:
                        BinaryInput activityInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Activity_Detection"];
                        activityInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        activityInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.MagenticPresence:
                        BinaryInput magenticInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Magnetic_Presence"];
                        magenticInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        magenticInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.OpenClosed:
                        BinaryInput openInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Open_Closed"];
                        openInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        openInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.Button:
                        BinaryInput buttonInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Button"];
                        buttonInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        buttonInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.IRMotion:
                        BinaryInput infaredInput = (BinaryInput)BacNetDeviceDict[message.SensorID]["Infared_Motion"];
                        infaredInput.internal_PROP_PRESENT_VALUE = Convert.ToUInt32(Convert.ToBoolean(message.Data[0].Data));
                        infaredInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.ACVoltage_500V:
                        // The key "AC_Voltage_500" matches creation, even though the object's
                        // description there ends in ":Voltage".
                        AnalogInput<float> acInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["AC_Voltage_500"];
                        acInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        acInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.High_Temperature:
                        AnalogInput<float> highTempInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["High_Temperature"];
                        highTempInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        highTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.FirstAlertMinMaxAverage:
                        // For this profile Data[0] goes to humidity and Data[1] to temperature. A
                        // message with only one entry throws after humidity is written, so the
                        // temperature point keeps its old value and its alarm flag.
                        AnalogInput<float> firstAlert_humidityInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Humidity"];
                        firstAlert_humidityInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        firstAlert_humidityInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);

                        // This shares the "Temperature" key with plain temperature sensors. That
                        // works because each sensor has its own inner table.
                        AnalogInput<float> firstAlert_tempInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Temperature"];
                        firstAlert_tempInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[1].Data);
                        firstAlert_tempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.Low_Temperature:
                        AnalogInput<float> lowTempInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Low_Temperature"];
                        lowTempInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        lowTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.Water_Temperature:
                        AnalogInput<float> waterTempInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Water_Temperature"];
                        waterTempInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        waterTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.DuctTemperature:
                        AnalogInput<float> ductTempInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Duct_Temperature"];
                        ductTempInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        ductTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    case (int)SensorApplications.Current_Zero_To_Twenty_Amp:
                        // Data[0] goes to the amp-hours point and Data[1] to average current, the
                        // order in which the two objects were created. A short Data list leaves
                        // average current unchanged.
                        AnalogInput<float> ampHourInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Current_Zero_To_Twenty_Amp-AmpHours"];
                        ampHourInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[0].Data);
                        ampHourInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);

                        AnalogInput<float> currentInput = (AnalogInput<float>)BacNetDeviceDict[message.SensorID]["Current_Zero_To_Twenty_Amp-AvgCurrent"];
                        currentInput.internal_PROP_PRESENT_VALUE = Convert.ToSingle(message.Data[1].Data);
                        currentInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, false);
                        break;
                    // These two profiles are matched but write nothing beyond the optional points.
                    case (int)SensorApplications.SelfContainedCurrent_GridPoint_20A:
                        break;
                    case (int)SensorApplications.SingleCoreCurrent_GridPoint_120A:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every failure above ends here: a null table, a missing sensor or key, a wrong
                // cast, a short Data list or a failed conversion. Writes made before the failure
                // stay in place.
                Express_Core.ExtentionMethods.Log(ex, "BACnetEngine.SetPresentValues Failed");
            }
        }

        /// <summary>
        /// Creates the BACnet objects for every sensor and records them in the shared table.
        /// BACnetDevice and BacNetDeviceDict must already exist, as StartPlugin ensures, or the
        /// first Add throws. An empty sensor list adds nothing.
        /// </summary>
        public static void CreateBACnetObjects(List<IPluginSensor> sensors)
        {
            // Instance numbers start at 100 and rise by one for every object across all sensors,
            // so no two are the same on this device. Example: with BatteryLevel and SignalStrength
            // on and two Temperature sensors, the first sensor gets 100, 101, 102 and the second
            // 103, 104, 105. Changing a flag shifts the numbers of every later object.
            int index = 100;
            foreach (var sensor in sensors)
            {
                // If a sensor ID appears twice in the list, Add throws. Creation stops there, and
                // StartPlugin unsubscribes and passes the exception on.
                BacNetDeviceDict.Add(sensor.SensorID, new Dictionary<string, BaCSharpObject>());

                if (BACnetConfig.FindValue("BatteryLevel").ToBool())
                {
                    // The object name and description both start with the sensor ID, which keeps
                    // names unique across sensors. The table key stays the plain "Battery" that
                    // SetPresentValues looks up.
                    AnalogInput<float> saiBelvador_Battery = new AnalogInput<float>(index, $"{sensor.SensorID}:Battery", sensor.SensorID + ":Battery", 0, BacnetUnitsId.UNITS_VOLTS);

                    saiBelvador_Battery.Enable_Reporting(true);
                    // Every object starts with the in-alarm flag set. Only a successful write in
                    // SetPresentValues clears it.
                    saiBelvador_Battery.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                    BACnetDevice.AddBacnetObject(saiBelvador_Battery);
                    BacNetDeviceDict[sensor.SensorID].Add("Battery", saiBelvador_Battery);
                    index++;
                }
                if (BACnetConfig.FindValue("SignalStrength").ToBool())
                {
                    // This point uses percent units, matching the percentage written for each
                    // message.
                    AnalogInput<float> saiBelvador_SignalStrength = new AnalogInput<float>(index, $"{sensor.SensorID}:SignalStrength", sensor.SensorID + ":SignalStrength", 0, BacnetUnitsId.UNITS_PERCENT);

                    saiBelvador_SignalStrength.Enable_Reporting(true);
                    saiBelvador_SignalStrength.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                    BACnetDevice.AddBacnetObject(saiBelvador_SignalStrength);
                    BacNetDeviceDict[sensor.SensorID].Add("SignalStrength", saiBelvador_SignalStrength);
                    index++;
                }
                if (BACnetConfig.FindValue("State").ToBool())
                {
                    // The State point has no units because it carries the raw state converted to
                    // float.
                    AnalogInput<float> saiBelvador_State = new AnalogInput<float>(index, $"{sensor.SensorID}:State", sensor.SensorID + ":State", 0, BacnetUnitsId.UNITS_NO_UNITS);

                    saiBelvador_State.Enable_Reporting(true);
                    saiBelvador_State.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                    BACnetDevice.AddBacnetObject(saiBelvador_State);
                    BacNetDeviceDict[sensor.SensorID].Add("State", saiBelvador_State);
                    index++;
                }

                // Creates the points specific to each sensor type. A type not listed here gets
                // only the optional points, and its inner table may stay empty.
                switch (sensor.ApplicationID)
                {
                    case (int)SensorApplications.DC_Voltage_1V:
                        AnalogInput<float> voltInput = new AnalogInput<float>(index, $"{sensor.SensorID}:DC_Voltage_1V", sensor.SensorID+":Volts", 0, BacnetUnitsId.UNITS_VOLTS);
                        // Raw thresholds and hysteresis are divided by 1000 as doubles, so the
                        // fraction is kept. Example: a MaximumThreshold of 1250 gives a high limit
                        // of 1.25.
                        voltInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)1000);
                        voltInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)1000);
                        voltInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)1000);
                        voltInput.Enable_Reporting(true);
                        voltInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(voltInput);
                        BacNetDeviceDict[sensor.SensorID].Add("DC_Voltage_1V", voltInput);
                        index++;
                        break;
                    case (int)SensorApplications.Temperature:
                        AnalogInput<float> tempInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Temperature", sensor.SensorID + ":Temperature", 0, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
                        // Thresholds for this type are divided by 10. Example: a raw 255 gives a
                        // limit of 25.5, and a raw hysteresis of 5 gives a deadband of 0.5.
                        tempInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)10);
                        tempInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)10);
                        tempInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)10);
                        tempInput.Enable_Reporting(true);
                        tempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(tempInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Temperature", tempInput);
                        index++;
                        break;
                    case (int)SensorApplications.DryContact:
                        // Binary points take no threshold or hysteresis settings, and reporting is
                        // not turned on for them as it is for analog points.
                        BinaryInput dryInput = new BinaryInput(index, $"{sensor.SensorID}:Dry_Contact", "active = Loop Closed", false);
                        dryInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(dryInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Dry_Contact", dryInput);
                        index++;
                        break;
                    case (int)SensorApplications.WaterDetection:
                        BinaryInput waterInput = new BinaryInput(index, $"{sensor.SensorID}:Water_Detection", "active = Water Detected", false);
                        waterInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(waterInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Water_Detection", waterInput);
                        index++;
                        break;
                    case (int)SensorApplications.Activity_Detection:
                        BinaryInput activityInput = new BinaryInput(index, $"{sensor.SensorID}:Activity_Detection", "active = Activity Detected", false);
                        activityInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(activityInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Activity_Detection", activityInput);
                        index++;
                        break;
                    case (int)SensorApplications.MagenticPresence:
                        BinaryInput magenticInput = new BinaryInput(index, $"{sensor.SensorID}:Magnetic_Presence", "active = Magnet Present", false);
                        magenticInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(magenticInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Magnetic_Presence", magenticInput);
                        index++;
                        break;
                    case (int)SensorApplications.OpenClosed:
                        // This point and the dry contact point pass the same "Loop Closed" text.
                        BinaryInput openInput = new BinaryInput(index, $"{sensor.SensorID}:Open_Closed", "active = Loop Closed", false);
                        openInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(openInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Open_Closed", openInput);
                        index++;
                        break;
                    case (int)SensorApplications.Button:
                        BinaryInput buttonInput = new BinaryInput(index, $"{sensor.SensorID}:Button", "active = Button Pressed", false);
                        buttonInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(buttonInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Button", buttonInput);
                        index++;
                        break;
                    case (int)SensorApplications.IRMotion:
                        BinaryInput infaredMotionInput = new BinaryInput(index, $"{sensor.SensorID}:Infared_Motion", "active = Motion Detected", false);
                        infaredMotionInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(infaredMotionInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Infared_Motion", infaredMotionInput);
                        index++;
                        break;
                    case (int)SensorApplications.ACVoltage_500V:
                        AnalogInput<float> ac500Input = new AnalogInput<float>(index, $"{sensor.SensorID}:AC_Voltage_500", sensor.SensorID + ":Voltage", 0, BacnetUnitsId.UNITS_VOLTS);
                        // AC voltage uses the same divide-by-10 scaling as temperature. Example: a
                        // raw 2400 gives a limit of 240.
                        ac500Input.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)10);
                        ac500Input.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)10);
                        ac500Input.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)10);
                        ac500Input.Enable_Reporting(true);
                        ac500Input.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(ac500Input);
                        BacNetDeviceDict[sensor.SensorID].Add("AC_Voltage_500", ac500Input);
                        index++;
                        break;
                    case (int)SensorApplications.High_Temperature:
                        AnalogInput<float> highTempInput = new AnalogInput<float>(index, $"{sensor.SensorID}:High_Temperature", sensor.SensorID + ":Temperature", 0, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
                        // High, low, water and duct temperature all use the divide-by-10 scaling.
                        // Each has its own key, which SetPresentValues must match.
                        highTempInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)10);
                        highTempInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)10);
                        highTempInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)10);
                        highTempInput.Enable_Reporting(true);
                        highTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(highTempInput);
                        BacNetDeviceDict[sensor.SensorID].Add("High_Temperature", highTempInput);
                        index++;
                        break;
                    case (int)SensorApplications.FirstAlertMinMaxAverage:
                        AnalogInput<float> firstAlertHumidityInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Humidity", sensor.SensorID + ":Humidity", 0, BacnetUnitsId.UNITS_PERCENT);
                        // The humidity limit sits in the upper 16 bits of the threshold and is
                        // divided by 100 as a double, so the fraction is kept. For example,
                        // 0x12340000 >> 16 is 4660, and 4660 / 100 gives 46.6.
                        firstAlertHumidityInput.m_PROP_HIGH_LIMIT = (float)((sensor.MaximumThreshold >> 16) / (double)100);
                        // The minimum threshold and hysteresis use the same upper-16-bit
                        // extraction and division by 100 as the maximum.
                        firstAlertHumidityInput.m_PROP_LOW_LIMIT = (float)((sensor.MinimumThreshold >> 16) / (double)100);
                        firstAlertHumidityInput.m_PROP_DEADBAND = (float)((sensor.Hysteresis >> 16) / (double)100);
                        firstAlertHumidityInput.Enable_Reporting(true);
                        firstAlertHumidityInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(firstAlertHumidityInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Humidity", firstAlertHumidityInput);
                        index++;

                        // This temperature point gets no limits. It takes the next instance number
                        // right after humidity, so this sensor type uses two numbers.
                        AnalogInput<float> firstAlertTempInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Temperature", sensor.SensorID + ":Temperature", 0, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
                        firstAlertTempInput.Enable_Reporting(true);
                        firstAlertTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);
                        
                        BACnetDevice.AddBacnetObject(firstAlertTempInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Temperature", firstAlertTempInput);
                        index++;
                        break;
                    case (int)SensorApplications.Low_Temperature:
                        AnalogInput<float> lowTempInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Low_Temperature", sensor.SensorID + ":Temperature", 0, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
                        lowTempInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)10);
                        lowTempInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)10);
                        lowTempInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)10);
                        lowTempInput.Enable_Reporting(true);
                        lowTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(lowTempInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Low_Temperature", lowTempInput);
                        index++;
                        break;
                    case (int)SensorApplications.Water_Temperature:
                        AnalogInput<float> waterTempInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Water_Temperature", sensor.SensorID + ":Temperature", 0, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
                        waterTempInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)10);
                        waterTempInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)10);
                        waterTempInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)10);
                        waterTempInput.Enable_Reporting(true);
                        waterTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(waterTempInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Water_Temperature", waterTempInput);
                        index++;
                        break;
                    case (int)SensorApplications.DuctTemperature:
                        AnalogInput<float> ductTempInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Duct_Temperature", sensor.SensorID + ":Temperature", 0, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
                        ductTempInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)10);
                        ductTempInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)10);
                        ductTempInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)10);
                        ductTempInput.Enable_Reporting(true);
                        ductTempInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(ductTempInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Duct_Temperature", ductTempInput);
                        index++;
                        break;
                    case (int)SensorApplications.Current_Zero_To_Twenty_Amp:
                        // Thresholds for amp-hours are divided by 100. Example: a raw 1500 gives a
                        // limit of 15. Only this point of the pair gets limits.
                        AnalogInput<float> ampHoursInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Current_Zero_To_Twenty_Amp-AmpHours", sensor.SensorID + ":Amp Hours", 0, BacnetUnitsId.UNITS_VOLTS);
                        ampHoursInput.m_PROP_HIGH_LIMIT = (float)(sensor.MaximumThreshold / (double)100);
                        ampHoursInput.m_PROP_LOW_LIMIT = (float)(sensor.MinimumThreshold / (double)100);
                        ampHoursInput.m_PROP_DEADBAND = (float)(sensor.Hysteresis / (double)100);
                        ampHoursInput.Enable_Reporting(true);
                        ampHoursInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(ampHoursInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Current_Zero_To_Twenty_Amp-AmpHours", ampHoursInput);
                        index++;

                        // The average current point has no limits. Its key, object name and
                        // description differ from the amp-hours point.
                        AnalogInput<float> ampAvgInput = new AnalogInput<float>(index, $"{sensor.SensorID}:Current_Zero_To_Twenty_Amp-AvgCurrent", sensor.SensorID + ":Average Current", 0, BacnetUnitsId.UNITS_AMPERES);
                        ampAvgInput.Enable_Reporting(true);
                        ampAvgInput.PROP_STATUS_FLAGS.SetBit((byte)BacnetStatusFlags.STATUS_FLAG_IN_ALARM, true);

                        BACnetDevice.AddBacnetObject(ampAvgInput);
                        BacNetDeviceDict[sensor.SensorID].Add("Current_Zero_To_Twenty_Amp-AvgCurrent", ampAvgInput);
                        index++;
                        break;
                    // These two types are matched, but they create nothing beyond the optional
                    // points and take no extra instance numbers.
                    case (int)SensorApplications.SelfContainedCurrent_GridPoint_20A:
                        break;
                    case (int)SensorApplications.SingleCoreCurrent_GridPoint_120A:
                        break;
                }
            }
        }
    }
}
