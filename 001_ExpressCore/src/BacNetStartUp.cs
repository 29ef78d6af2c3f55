/*
 * Runs a BACnet/IP server over UDP that publishes the stored sensors as BACnet objects held in one
 * shared DeviceStorage. startServer creates the storage and the sensor-to-object dictionary and
 * fills them through BuildDeviceStorage from the sensor records and configuration values. It then
 * opens the client and hooks handlers for Who-Is, I-Am, ReadProperty, ReadPropertyMultiple and
 * WriteProperty. All state is static, so every instance of the class shares one client and one
 * storage; the request handlers work on that storage under a lock on it, and stopServer disposes
 * the client and clears the fields. makeDevices is separate: it builds and returns a new storage
 * for a single sensor and one data message, without touching the shared fields.
 */
using System;

using System.IO.BACnet;
using System.Collections.Generic;
using System.Net.Sockets;
using Monnit.Mine;
using System.IO.BACnet.Storage;
using System.Linq;
using BaCSharp;
using RedefineImpossible;

namespace Express_Core
{
    // BACNet server
    public class BacNetStartUp
    {
        /// <summary>
        /// The running client, set by startServer and cleared by stopServer. Because it is static,
        /// a second BacNetStartUp instance calling startServer replaces the client held here
        /// without disposing the first one.
        /// </summary>
        static BacnetClient bacnet_client;
        /// <summary>
        /// The storage the request handlers read, write and lock on. It is the same object as
        /// BACnetDevice, so a change made through either field is seen through both. It is null
        /// before startServer and after stopServer.
        /// </summary>
        public static DeviceStorage m_storage;
        /// <summary>
        /// Maps each sensor's SensorID to a table from a fixed key ("Battery", "SignalStrength",
        /// "Temperature", "Dry_Contact", "Humidity") to the BACnet object id made for that reading.
        /// BuildDeviceStorage fills it; the keys present for a sensor depend on its Application.
        /// </summary>
        public static Dictionary<long, Dictionary<string, BacnetObjectId>> BacNetDeviceDict;


        /// <summary>
        /// The shared device storage that BuildDeviceStorage fills. startServer assigns it before
        /// calling BuildDeviceStorage, which reads it into a local and writes through it.
        /// </summary>
        public static DeviceStorage BACnetDevice;
        /// <summary>
        /// Order matters here: the dictionary and storage must exist before BuildDeviceStorage
        /// runs, because that method adds to both and does not create them. The handlers are
        /// attached before Start, so every request the client receives after it starts already has
        /// a handler.
        /// </summary>
        public void startServer()
        {
            try
            {


                // A fresh dictionary on each start; BuildDeviceStorage calls Add for every sensor,
                // so reusing a filled one would throw on the first repeated SensorID.
                BacNetDeviceDict = new Dictionary<long, Dictionary<string, BacnetObjectId>>();
                BACnetDevice = new DeviceStorage();

                // Both static fields now refer to one storage object: BuildDeviceStorage fills it
                // through BACnetDevice and the handlers serve it through m_storage.
                m_storage = BACnetDevice;
                //builds our BACnet Device
                //After building our device we read the port we have set in our Configuration called Port

                // Building our device
                BuildDeviceStorage();
                // When the "Port" setting is missing or empty, the port falls back to 0xBAC0
                // (47808), the default BACnet/IP UDP port. Otherwise the text is converted with
                // ToInt; FindValue is called a second time for that conversion.
                int port = string.IsNullOrEmpty(BACnetConfig.FindValue("Port")) ? 0xBAC0 : BACnetConfig.FindValue("Port").ToInt();
                // Starts our Client
                bacnet_client = new BacnetClient(new BacnetIpUdpProtocolTransport(port, false, false, 1472, ""), 1000, 3);

                // Who-Is requests are answered only when the device id lies in the requested
                // range; see handler_OnWhoIs.
                bacnet_client.OnWhoIs += new BacnetClient.WhoIsHandler(handler_OnWhoIs);
                bacnet_client.OnIam += new BacnetClient.IamHandler(bacnet_client_OnIam);
                // Single-property reads are served from m_storage.
                bacnet_client.OnReadPropertyRequest += new BacnetClient.ReadPropertyRequestHandler(handler_OnReadPropertyRequest);
                // Multi-property reads, including the PROP_ALL form, are served from m_storage.
                bacnet_client.OnReadPropertyMultipleRequest += new BacnetClient.ReadPropertyMultipleRequestHandler(handler_OnReadPropertyMultipleRequest);
                // Writes are filtered before they reach storage; see
                // handler_OnWritePropertyRequest for the single object and property it accepts.
                bacnet_client.OnWritePropertyRequest += new BacnetClient.WritePropertyRequestHandler(handler_OnWritePropertyRequest);


                //Turns our Client on
                bacnet_client.Start();

                Console.WriteLine("BACnet Client Started");
            }
            catch (Exception e)
            {
                // Any failure during build or start is written to the console and passed on, so
                // the caller knows the server is not running. The server may then be left partly
                // initialised, for example with storage built but no client started.
                Console.WriteLine("Error" + e.Message);
                throw;
            }
        }


        public void stopServer()
        {
            try
            {
                // The client is disposed, which closes its UDP socket, and every shared field is set
                // to null here. A later startServer call creates a new dictionary and storage, so a
                // restart never reuses objects from the previous run.
                bacnet_client?.Dispose();
                bacnet_client = null;
                BacNetDeviceDict = null;
                BACnetDevice = null;
                m_storage = null;
                // We set our BACnet Client, devices and dictionaries to null to stop it.
                Console.WriteLine("BACnet Client Stopped");
            }
            catch (Exception e)
            {
                // Unlike startServer, a failure here is only written to the console and not passed
                // on, so the caller cannot tell whether the socket was closed.
                Console.WriteLine("Error" + e.Message);
            }
        }

        static void bacnet_client_OnIam(BacnetClient sender, BacnetAddress adr, uint device_id, uint max_apdu, BacnetSegmentations segmentation, ushort vendor_id)
        {

        }

        /// <summary>
        /// Every path ends in exactly one reply to the requester: an error, a simple ack, or an
        /// error from the catch block. The request is first filtered by object and property, then
        /// applied to storage under the storage lock.
        /// </summary>
        static void handler_OnWritePropertyRequest(BacnetClient sender, BacnetAddress adr, byte invoke_id, BacnetObjectId object_id, BacnetPropertyValue value, BacnetMaxSegments max_segments)
        {
            //only Present_Value writes are supported and only commandable objectId

            if (object_id.type != BacnetObjectTypes.OBJECT_ANALOG_VALUE ||  //We only want to allow our Analog_Value objects to be written
                object_id.instance !=0 ||
                value.property.propertyIdentifier != (uint)BacnetPropertyIds.PROP_PRESENT_VALUE)
            //we only handle present value property
            {
                // Rejection example: a write to ANALOG_INPUT 3, to ANALOG_VALUE 1, or to
                // ANALOG_VALUE 0 with any property other than PROP_PRESENT_VALUE is answered with
                // WRITE_ACCESS_DENIED, and storage is never touched.
                sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invoke_id, BacnetErrorClasses.ERROR_CLASS_DEVICE, BacnetErrorCodes.ERROR_CODE_WRITE_ACCESS_DENIED);
                return;
            }

            // Locking on the storage object serialises this write with the read handlers, which
            // lock the same object, so a reader never sees a half-applied write. m_storage must
            // not be null here, which holds only while the server is started.
            lock (m_storage)
            {
                try
                {
                    // The commandable path is tried first with only the first value of the request
                    // and its priority, so a write lands in the priority slot given by the
                    // requester.
                    DeviceStorage.ErrorCodes ret = m_storage.WriteCommandableProperty(object_id,
                        (BacnetPropertyIds)value.property.propertyIdentifier, value.value[0], value.priority);
                        // NotForMe means the commandable path did not take the write; it is then
                        // retried as a plain property write with the array index and the full
                        // value list.
                        if (ret == DeviceStorage.ErrorCodes.NotForMe)
                            ret = m_storage.WriteProperty(object_id, (BacnetPropertyIds)value.property.propertyIdentifier,
                                value.property.propertyArrayIndex, value.value);

                    // Only Good is acknowledged; any other result code from either write path is
                    // reported as ERROR_CODE_OTHER.
                    if (ret == DeviceStorage.ErrorCodes.Good)
                    {
                        //Sends the acknoledgment back
                        sender.SimpleAckResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invoke_id);

                    }
                    else
                    {
                        // The specific error code from storage is not passed on, so the requester
                        // cannot tell which check in storage failed.
                        sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invoke_id, BacnetErrorClasses.ERROR_CLASS_DEVICE, BacnetErrorCodes.ERROR_CODE_OTHER);
                    }
                    return;
                }
                catch (Exception)
                {

                    // Any exception thrown while writing still produces an error reply, so the
                    // requester is not left waiting for an answer to its confirmed request.
                    sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invoke_id, BacnetErrorClasses.ERROR_CLASS_DEVICE, BacnetErrorCodes.ERROR_CODE_OTHER);
                    return;
                }
            }
        }



        /// <summary>
        /// Decides whether to announce this device in reply to a Who-Is. A limit of -1 means that
        /// bound was not sent. Example: with DeviceId 100, a request for 50 to 99 gets no reply,
        /// 100 to 200 gets an I-Am, and a request with no limits always gets one.
        /// </summary>
        static void handler_OnWhoIs(BacnetClient sender, BacnetAddress adr, int low_limit, int high_limit)
        {
            // The limit is cast to uint before comparing, so the check is made against the
            // unsigned device id.
            if (low_limit != -1)
                if (m_storage.DeviceId < (uint)low_limit)
                {
                    return; //Our device is below the requested range, so we shouldn't respond here
                }
            // When both checks pass, an I-Am carrying DeviceId and SEGMENTATION_BOTH is sent.
            if (high_limit != -1)
                if (m_storage.DeviceId > (uint)high_limit)
                {
                    return; //Our device is above the requested range, so we shouldn't respond here
                }
            //Response
            sender.Iam(m_storage.DeviceId, BacnetSegmentations.SEGMENTATION_BOTH);
            //Makes sure that our network's BACnet Clients can see our device and it's values
        }


        /// <summary>
        /// Reads a single property under the storage lock and sends either the value or a
        /// device-class ERROR_CODE_OTHER. An unknown object and an unknown property give the same
        /// error reply.
        /// </summary>
        static void handler_OnReadPropertyRequest(BacnetClient sender, BacnetAddress adr, byte invoke_id, BacnetObjectId object_id, BacnetPropertyReference property, BacnetMaxSegments max_segments)
        {
            lock (m_storage)
            {
                try
                {
                    IList<BacnetValue> value;

                    // The array index from the request is passed through unchanged, so a request
                    // for one element of an array property is answered with that element as
                    // storage returns it.
                    DeviceStorage.ErrorCodes ret_val = m_storage.ReadProperty(object_id, (BacnetPropertyIds)property.propertyIdentifier, property.propertyArrayIndex, out value);

                    if (ret_val == DeviceStorage.ErrorCodes.Good)
                    {
                        // The reply buffer is obtained from the client using the requester's
                        // max_segments, so the response is built to the size the requester
                        // accepts.
                        sender.ReadPropertyResponse(adr, invoke_id, sender.GetSegmentBuffer(max_segments), object_id,
                                                    property, value);

                    }
                    else
                    {
                        // Every non-Good code from storage collapses to this one error.
                        sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY, invoke_id, BacnetErrorClasses.ERROR_CLASS_DEVICE, BacnetErrorCodes.ERROR_CODE_OTHER);
                    }
                    return;
                }
                catch (Exception)
                {
                    // An exception during the read or the reply still answers the request, with
                    // the same error as a failed read.
                    sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY, invoke_id, BacnetErrorClasses.ERROR_CLASS_DEVICE, BacnetErrorCodes.ERROR_CODE_OTHER);
                    return;
                }
            }
        }


        /// <summary>
        /// Builds one result per read-access specification, in request order, and sends them all in
        /// a single reply. An unknown object in a PROP_ALL request aborts the whole reply with
        /// UNKNOWN_OBJECT, and so does any exception.
        /// </summary>
        static void handler_OnReadPropertyMultipleRequest(BacnetClient sender, BacnetAddress adr, byte invoke_id, IList<BacnetReadAccessSpecification> properties, BacnetMaxSegments max_segments)
        {
            // Declared outside the loop and refilled for each specification; every result entry
            // gets the list produced for its own object.
            IList<BacnetPropertyValue> values = null;

            // check storage
            lock (m_storage)
            {
                try
                {
                    // Results are appended in the same order as the specifications arrive, which
                    // keeps each result matched to the request item it answers.
                    List<BacnetReadAccessResult> resultsRoot = new List<BacnetReadAccessResult>();

                    foreach (BacnetReadAccessSpecification p in properties)
                    {
                        //This makes it so that if they set ALL (0x8 or 8)  it will cause the server to send back every Property for that Object.

                        if (p.propertyReferences.Count == 1 && p.propertyReferences[0].propertyIdentifier == (uint)BacnetPropertyIds.PROP_ALL)
                        {
                            // PROP_ALL is honoured only when it is the only reference for that
                            // object; mixed with other references it is passed to
                            // ReadPropertyMultiple like any other id.
                            if (!m_storage.ReadPropertyAll(p.objectIdentifier, out values))
                            {
                                // One unknown object here fails the entire request, including
                                // objects already read earlier in the loop.
                                sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROP_MULTIPLE, invoke_id, BacnetErrorClasses.ERROR_CLASS_OBJECT, BacnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT);
                                return;
                                
                            }
                        }
                        else
                        {
                            // Every reference list except a lone PROP_ALL is handed to storage as
                            // it came, and the values it fills in are added as that object's
                            // result.
                            m_storage.ReadPropertyMultiple(p.objectIdentifier, p.propertyReferences, out values);

                        }
                        resultsRoot.Add(new BacnetReadAccessResult(p.objectIdentifier, values));
                    }
                    // The reply is sent only after every specification has been read, in a buffer
                    // sized from the requester's max_segments.
                    sender.ReadPropertyMultipleResponse(adr, invoke_id, sender.GetSegmentBuffer(max_segments), resultsRoot);
                    return;
                }
                catch (Exception)
                {
                    // An exception anywhere in the loop or in sending is reported as
                    // UNKNOWN_OBJECT, whatever its cause.
                    sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROP_MULTIPLE, invoke_id, BacnetErrorClasses.ERROR_CLASS_OBJECT, BacnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT);
                    return;
                }
            }
        }


        /// <summary>
        /// Fills the shared storage with one device object plus objects for each sensor record, and
        /// records each sensor's object ids in BacNetDeviceDict. It needs BACnetDevice and
        /// BacNetDeviceDict to be set first, as startServer does; otherwise the first write through
        /// them throws a null reference. The device's object list is written last, after every
        /// object exists.
        /// </summary>
        public static void BuildDeviceStorage()
        {
            #region Build Test Devices From Sensors
            // Every sensor record returned here gets at least a battery and a signal-strength
            // object.
            List<Express_Core.Models.Sensor> AllSensor = Express_Core.Models.Sensor.LoadAll();
            #endregion
            // The NodeID setting becomes both the storage's DeviceId and the device object's
            // instance number.
            int NodeIDInt = BACnetConfig.FindValue("NodeID").ToInt();
            String DeviceNameString = BACnetConfig.FindValue("DeviceName");

            #region Device Configurations
            // Collects every object id created below, starting with the device itself; it becomes
            // the device's object list at the end.
            IList<BacnetValue> SensorInstanceList = new List<BacnetValue>();
            // This local refers to BACnetDevice, the same object as the static m_storage. Inside
            // this method, writes go to the shared storage through this reference.
            DeviceStorage storage = BACnetDevice;
            // Convert.ToUInt32 throws OverflowException for a negative NodeID, which startServer's
            // catch then logs and rethrows. DeviceId is the value handler_OnWhoIs compares against
            // the Who-Is range.
            storage.DeviceId = Convert.ToUInt32(NodeIDInt);

            BacnetObjectId device_id;
            // The device object uses the same instance number as DeviceId, so the id in I-Am
            // replies and the device object agree.
            device_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, Convert.ToUInt32(NodeIDInt));
            SensorInstanceList.Add(new BacnetValue(device_id));  
            // The fixed device properties follow; only the object identifier and the name come
            // from configuration, the rest are constants.
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(device_id) }, true); //OBJECT_IDENTIFIER
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(DeviceNameString) }, true); //OBJECT_NAME
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_DEVICE) }, true); //OBJECT_TYPE
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_SYSTEM_STATUS, 1, new BacnetValue[] { new BacnetValue(BacnetDeviceStatus.OPERATIONAL) }, true); //SYSTEM_STATUS
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_VENDOR_NAME, 1, new BacnetValue[] { new BacnetValue("Sensor Cert" ) }, true); //VENDOR_NAME
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_VENDOR_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(Convert.ToUInt16(1131) ) }, true); //VENDOR_IDENTIFIER
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_MODEL_NAME, 1, new BacnetValue[] { new BacnetValue("Express Core") }, true); //MODEL_NAME
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_FIRMWARE_REVISION, 1, new BacnetValue[] { new BacnetValue("1.0") }, true); //FIRMWARE_REVISION
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_APPLICATION_SOFTWARE_VERSION, 1, new BacnetValue[] { new BacnetValue("1.0") }, true); //APPLICATION_SOFTWARE_VERSION
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_PROTOCOL_VERSION, 1, new BacnetValue[] { new BacnetValue(1) }, true); //PROTOCOL_VERSION
            // The supported services and object types are fixed bit strings, so they do not change
            // with the sensors found.
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_PROTOCOL_SERVICES_SUPPORTED, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000000000001011000000000010000000100000")) }, true); //PROTOCOL_SERVICES_SUPPORTED
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("101100001000000000000000000000000000000000000000000")) }, true); //PROTOCOL_OBJECT_TYPES_SUPPORTED
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_MAX_APDU_LENGTH_ACCEPTED, 1, new BacnetValue[] { new BacnetValue(Convert.ToUInt64(1)) }, true); //MAX_APDU_LENGTH_ACCEPTED
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_SEGMENTATION_SUPPORTED, 1, new BacnetValue[] { new BacnetValue(1) }, true); //SEGMENTATION_SUPPORTED
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_APDU_TIMEOUT, 1, new BacnetValue[] { new BacnetValue(Convert.ToUInt64(1)) }, true); //APDU_TIMEOUT
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_NUMBER_OF_APDU_RETRIES, 1, new BacnetValue[] { new BacnetValue(Convert.ToUInt64(1)) }, true); //NUMBER_OF_APDU_RETRIES
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_DEVICE_ADDRESS_BINDING, 1, new BacnetValue[] { new BacnetValue(1) }, true); //DEVICE_ADDRESS_BINDING
            #endregion

            #region Instance Defining
            BacnetObjectId sensor_id;
            #endregion


            #region Build test Analog Objs
            // These two objects are not written into storage; they only supply the event-state and
            // units values copied onto the sensor objects below. ObjectFake is built with degrees
            // Celsius and TestObj with percent.
            AnalogInput<float> ObjectFake = new AnalogInput<float>(2000, "FakeObject", "MyFakeObject", 0f, BacnetUnitsId.UNITS_DEGREES_CELSIUS);
            AnalogInput<float> TestObj = new AnalogInput<float>(2001, "FakeObject2", "MyFakeObject2", 0f, BacnetUnitsId.UNITS_PERCENT);

            #endregion
            // One counter numbers every sensor object, analog and binary alike, so instance
            // numbers never repeat within the device. Example: a temperature sensor then a
            // dry-contact sensor give AI 0 battery, AI 1 signal, AI 2 temperature, AI 3 battery,
            // AI 4 signal, BI 5 dry contact.
            uint instanceNumber = 0;

            #region DB implementation

            // Sensors are processed in the order LoadAll returns them, which sets the instance
            // numbers each one receives; a different order numbers the objects differently.
            foreach (Express_Core.Models.Sensor s in AllSensor)
            {
                // Dictionary.Add throws ArgumentException when two sensor records share a
                // SensorID, which stops the build partway.
                BacNetDeviceDict.Add(s.SensorID, new Dictionary<string, BacnetObjectId>());


                #region Create Battery And add it to Dict
                // The battery object takes the next analog-input instance, and the counter moves
                // on right away so the next object cannot reuse it.
                sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, instanceNumber);
                instanceNumber++;
       
                // Each object id is stored under its reading name so other code can find it from a
                // SensorID without knowing the numbering.
                BacNetDeviceDict[s.SensorID].Add("Battery", sensor_id);
                #endregion
                #region Write Battery Object
                // Added to the list that becomes the device's object list, so the object can be
                // found through the device.
                SensorInstanceList.Add(new BacnetValue(sensor_id));
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(sensor_id) }, true); //OBJECT_IDENTIFIER
                // The object name is the SensorID followed by ":Battery", which makes names unique
                // per sensor; the description uses the sensor's display name instead.
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(s.SensorID.ToString()+ ":Battery") }, true); //OBJECT_NAME
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue( BacnetObjectTypes.OBJECT_ANALOG_INPUT ) }, true); 
                // Present value starts at 0.0f; this method sets no real reading.
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(0.0f) }, true);
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_DESCRIPTION, 1, new BacnetValue[] { new BacnetValue(s.SensorName+" : Battery") }, true);
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000")) }, true);
                // Event state and units are copied from TestObj, so the battery object carries the
                // percent units TestObj was built with.
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestObj.PROP_EVENT_STATE) }, true);
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
                storage.WriteProperty(sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestObj.PROP_UNITS) }, true);
                #endregion
                #region BACnet Signal Object
                BacnetObjectId SS_id;
                // Signal strength takes the instance right after the battery, with the same
                // property set and the percent units from TestObj.
                SS_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, instanceNumber);
                instanceNumber++;
         
                BacNetDeviceDict[s.SensorID].Add("SignalStrength", SS_id);

                SensorInstanceList.Add(new BacnetValue(SS_id));
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(SS_id) }, true); //OBJECT_IDENTIFIER
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(s.SensorID.ToString() + ":SignalStrength") }, true); //OBJECT_NAME
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true); 
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(0.0f) }, true);
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_DESCRIPTION, 1, new BacnetValue[] { new BacnetValue(s.SensorName + ":SignalStrength") }, true);
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000")) }, true);
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestObj.PROP_EVENT_STATE) }, true);
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
                storage.WriteProperty(SS_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestObj.PROP_UNITS) }, true);
                #endregion

                // Beyond battery and signal strength, the sensor's Application decides which extra
                // objects are made: one for temperature, one binary for dry contact, two for
                // humidity, none for any other value.
                switch (s.Application)
                {
                    case BaseApplication.eSensorApplication.TEMPERATURE:
                        BacnetObjectId temperature_id;
                        // Temperature gets the next analog-input instance; its event state and
                        // units come from ObjectFake, so it reports degrees Celsius.
                        temperature_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, instanceNumber);
                        instanceNumber++;
        
                        BacNetDeviceDict[s.SensorID].Add("Temperature", temperature_id);

                        SensorInstanceList.Add(new BacnetValue(temperature_id));
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(temperature_id) }, true); //OBJECT_IDENTIFIER
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(s.SensorID.ToString() + ":Temperature") }, true); //OBJECT_NAME
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(0.0f) }, true);
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_DESCRIPTION, 1, new BacnetValue[] { new BacnetValue(s.SensorName + ":Temperature") }, true);
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000")) }, true);
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, ObjectFake.PROP_EVENT_STATE) }, true);
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
                        storage.WriteProperty(temperature_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, ObjectFake.PROP_UNITS) }, true);
                        break;
                    case BaseApplication.eSensorApplication.DRY_CONTACT:
                        BacnetObjectId dryContact_id;
                        // The binary input draws from the same counter as the analog inputs, so
                        // its instance number follows them and leaves no gap; there is no separate
                        // binary numbering.
                        dryContact_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_BINARY_INPUT, instanceNumber);
                        instanceNumber++;
                        BacNetDeviceDict[s.SensorID].Add("Dry_Contact", dryContact_id);

                        SensorInstanceList.Add(new BacnetValue(dryContact_id));
                        // A new BinaryInput is built for each dry-contact sensor and only used for
                        // its present value, event state and polarity; it is not written into
                        // storage itself.
                        BinaryInput TestBInput = new BinaryInput(2003, "TestDry_Contact", "MyDryContact", false);

                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(dryContact_id) }, true); //OBJECT_IDENTIFIER
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(s.SensorID.ToString() + ":Dry_Contact") }, true); //OBJECT_NAME
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_BINARY_INPUT) }, true);
                        // The present value is copied from TestBInput as an enumerated value,
                        // starting from the false state it was built with.
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestBInput.PROP_PRESENT_VALUE) }, true);
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_DESCRIPTION, 1, new BacnetValue[] { new BacnetValue(s.SensorName + ":Dry_Contact") }, true);
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000")) }, true);
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestBInput.PROP_EVENT_STATE) }, true);
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
                        storage.WriteProperty(dryContact_id, BacnetPropertyIds.PROP_POLARITY, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestBInput.PROP_POLARITY) }, true);
                        break;
                    // Humidity sensors get two analog inputs in a row: humidity with percent units
                    // from TestObj, then a temperature object with Celsius units from ObjectFake.
                    case BaseApplication.eSensorApplication.HUMIDITY:
                        BacnetObjectId humidity_id;
                        humidity_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, instanceNumber);
                        instanceNumber++;
         
                        BacNetDeviceDict[s.SensorID].Add("Humidity", humidity_id);

                        SensorInstanceList.Add(new BacnetValue(humidity_id));
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(humidity_id) }, true); //OBJECT_IDENTIFIER
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(s.SensorID.ToString() + ":Humidity") }, true); //OBJECT_NAME
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(0.0f) }, true);
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_DESCRIPTION, 1, new BacnetValue[] { new BacnetValue(s.SensorName + ":Humidity") }, true);
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000")) }, true);
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestObj.PROP_EVENT_STATE) }, true);
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
                        storage.WriteProperty(humidity_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, TestObj.PROP_UNITS) }, true);
                        BacnetObjectId humidityTemperature_id;
                        humidityTemperature_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, instanceNumber);
                        instanceNumber++;
     
                        // The humidity sensor's temperature object is stored under the same
                        // "Temperature" key a temperature sensor uses, so a lookup by that key
                        // works for both kinds.
                        BacNetDeviceDict[s.SensorID].Add("Temperature", humidityTemperature_id);

                        SensorInstanceList.Add(new BacnetValue(humidityTemperature_id));
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(humidityTemperature_id) }, true); //OBJECT_IDENTIFIER
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(s.SensorID.ToString() + ":Temperature") }, true); //OBJECT_NAME
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(0.0f) }, true);
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_DESCRIPTION, 1, new BacnetValue[] { new BacnetValue(s.SensorName + ":Temperature") }, true);
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(BacnetBitString.Parse("0000")) }, true);
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, ObjectFake.PROP_EVENT_STATE) }, true);
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
                        storage.WriteProperty(humidityTemperature_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, ObjectFake.PROP_UNITS) }, true);
                        break;
                    // Any other application leaves the sensor with only its battery and
                    // signal-strength objects.
                    default:
                        break;
                }
            }

            // Written after the loop so the object list holds the device plus every object created
            // above, in the order they were made.
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_LIST, 1, SensorInstanceList, true); //OBJECT_LIST
            #endregion
        }


        /*
         * Following method returns a DeviceStorage with the provided information from Sensor
        */
        public static DeviceStorage makeDevices(Express_Core.Models.Sensor sensor, SensorMessage dataMessage)
        {
            #region Device Configurations
                
            //Configuration of the Main Device itself
            BacnetObjectId device_id;
            // The device instance comes from the sensor's own SensorID; Convert.ToUInt32 throws
            // OverflowException if the id is negative or larger than uint.MaxValue.
            device_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, Convert.ToUInt32(sensor.SensorID));
            BacnetObjectId sensor_id;
            sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 0);
            // Put all these in IList<BacnetValue> object to set some of our variables
            IList<BacnetValue> device_instance_list = new BacnetValue[]
            {
                new BacnetValue(0)
            };
            // Supported services and object types are written as lists of enum values here, not as
            // bit strings as in BuildDeviceStorage.
            IList<BacnetValue> device_serv_sup = new BacnetValue[]
            {
                new BacnetValue(BacnetServicesSupported.SERVICE_SUPPORTED_READ_PROPERTY),
                new BacnetValue(BacnetServicesSupported.SERVICE_SUPPORTED_WRITE_PROPERTY),
            };
            IList<BacnetValue> device_obj_types = new BacnetValue[]
            {
                new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT),
                new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_VALUE),
                new BacnetValue(BacnetObjectTypes.OBJECT_BINARY_INPUT),
                new BacnetValue(BacnetObjectTypes.OBJECT_BINARY_VALUE)
            };
            //Device Instance list so it knows how many instances of objects it's going to be handling
            IList<BacnetValue> sample_object_list = new BacnetValue[]
            {
                new BacnetValue(device_id)
            };

        
            // A new storage separate from m_storage, so nothing written here is seen by the
            // running server's handlers unless a caller does something with the returned object.
            DeviceStorage storage = new DeviceStorage();
            // DeviceId is set from the same SensorID conversion as the device object's instance.
            storage.DeviceId = Convert.ToUInt32(sensor.SensorID);
            #endregion

            #region Device_Instance
       

            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(device_id) }, true);
            // Unlike BuildDeviceStorage, the device name is the sensor's name and the model name
            // is the text of its Application value.
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(sensor.SensorName) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_DEVICE) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_SYSTEM_STATUS, 1, new BacnetValue[] { new BacnetValue(BacnetDeviceStatus.OPERATIONAL) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_VENDOR_NAME, 1, new BacnetValue[] { new BacnetValue("Example Sensor Vendor") }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_VENDOR_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(1131) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_MODEL_NAME, 1, new BacnetValue[] { new BacnetValue(sensor.Application.ToString()) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_FIRMWARE_REVISION, 1, new BacnetValue[] { new BacnetValue("1.0") }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_APPLICATION_SOFTWARE_VERSION, 1, new BacnetValue[] { new BacnetValue("1.0") }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_PROTOCOL_VERSION, 1, new BacnetValue[] { new BacnetValue(1) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_PROTOCOL_SERVICES_SUPPORTED, 1, device_serv_sup, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED, 1, device_obj_types, true);
            // The object list written for this device holds only the device's own identifier.
            // The sensor objects created below are not listed in it.
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_OBJECT_LIST, 1, sample_object_list, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_MAX_APDU_LENGTH_ACCEPTED, 1, new BacnetValue[] { new BacnetValue(1) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_SEGMENTATION_SUPPORTED, 1, new BacnetValue[] { new BacnetValue(1) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_APDU_TIMEOUT, 1, new BacnetValue[] { new BacnetValue(1) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_NUMBER_OF_APDU_RETRIES, 1, new BacnetValue[] { new BacnetValue(1) }, true);
            storage.WriteProperty(device_id, BacnetPropertyIds.PROP_DEVICE_ADDRESS_BINDING, 1, new BacnetValue[] { new BacnetValue(1) }, true);

            #endregion

            #region Dry_Contact
            BacnetObjectId d_sensor_id;
            // The binary input is instance 0; the analog inputs below use 1 to 6, so each object
            // type has its own unique numbering in this storage.
            d_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_BINARY_INPUT, 0);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(d_sensor_id) }, true);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue("DryContact") }, true);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_BINARY_INPUT) }, true);
            // dataMessage.Data must hold at least one entry; its first entry's Data supplies this
            // present value and also the temperature, humidity and data objects below.
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.Data[0].Data) }, true);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(d_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_NO_UNITS) }, true);
            #endregion

            #region Temperature
            BacnetObjectId t_sensor_id;
            // Temperature is analog-input instance 4, with degrees Celsius units.
            t_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 4);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(t_sensor_id) }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue("Temperature") }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.Data[0].Data) }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(t_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_DEGREES_CELSIUS) }, true);
            #endregion 

            #region Humidity 
            BacnetObjectId h_sensor_id;
            // Humidity is analog-input instance 5, with percent units, holding the same first data
            // value.
            h_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 5);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(h_sensor_id) }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue("Humidity") }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.Data[0].Data) }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(h_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_PERCENT) }, true);
            #endregion

            #region Data
            BacnetObjectId v_sensor_id;
            // Analog-input instance 6 takes its name from the first data entry's Description and
            // its value from that entry's Data.
            v_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 6);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(v_sensor_id) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue(dataMessage.Data[0].Description) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.Data[0].Data) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(v_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_DEGREES_CELSIUS) }, true);
            #endregion

            #region Battery_Level
            BacnetObjectId b_sensor_id;
            // Battery is analog-input instance 1 and reports the message's Voltage in volts.
            b_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 1);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(b_sensor_id) }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue("Battery") }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.Voltage) }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(b_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_VOLTS) }, true);
            #endregion 

            #region SS_level
            BacnetObjectId s_sensor_id;
            // Signal strength is analog-input instance 2, filled from SignalStrengthPercent() with
            // percent units.
            s_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 2);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(s_sensor_id) }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue("Signal Strength") }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.SignalStrengthPercent()) }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(s_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_PERCENT) }, true);
            #endregion 

            #region State
            BacnetObjectId st_sensor_id;
            // Analog-input instance 3 holds the message's State with no units.
            st_sensor_id = new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 3);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, 1, new BacnetValue[] { new BacnetValue(st_sensor_id) }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_OBJECT_NAME, 1, new BacnetValue[] { new BacnetValue("State") }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_OBJECT_TYPE, 1, new BacnetValue[] { new BacnetValue(BacnetObjectTypes.OBJECT_ANALOG_INPUT) }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_PRESENT_VALUE, 1, new BacnetValue[] { new BacnetValue(dataMessage.State) }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_STATUS_FLAGS, 1, new BacnetValue[] { new BacnetValue(0) }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_EVENT_STATE, 1, new BacnetValue[] { new BacnetValue(BacnetEventStates.EVENT_STATE_NORMAL) }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_OUT_OF_SERVICE, 1, new BacnetValue[] { new BacnetValue(false) }, true);
            storage.WriteProperty(st_sensor_id, BacnetPropertyIds.PROP_UNITS, 1, new BacnetValue[] { new BacnetValue(BacnetUnitsId.UNITS_NO_UNITS) }, true);
            #endregion
            // Every object here is written on each call whatever the sensor's Application, so a
            // temperature sensor's storage also holds dry-contact and humidity objects.
            return storage;
        }
    }
}
