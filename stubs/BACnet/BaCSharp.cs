// Stand-in for the BaCSharp BACnet object model (not served): objects holding their values in memory, no network.
using System.Collections.Generic;
using System.IO.BACnet;

namespace BaCSharp
{
    /// <summary>
    /// The common part of every object: identifier, name, description and status flags
    /// (in-alarm, fault, overridden, out-of-service; all clear at creation).
    /// </summary>
    public abstract class BaCSharpObject
    {
        protected BaCSharpObject(BacnetObjectId objectId, string name, string description)
        {
            PROP_OBJECT_IDENTIFIER = objectId;
            PROP_OBJECT_NAME = name;
            PROP_DESCRIPTION = description;
            PROP_STATUS_FLAGS = BacnetBitString.Parse("0000");
        }

        public BacnetObjectId PROP_OBJECT_IDENTIFIER { get; private set; }
        public string PROP_OBJECT_NAME { get; set; }
        public string PROP_DESCRIPTION { get; set; }

        /// <summary>
        /// The same instance for the object's life, so SetBit on it changes the object's flags.
        /// </summary>
        public BacnetBitString PROP_STATUS_FLAGS { get; private set; }
    }

    public class AnalogInput<T> : BaCSharpObject
    {
        public T internal_PROP_PRESENT_VALUE;
        public T m_PROP_HIGH_LIMIT;
        public T m_PROP_LOW_LIMIT;
        public T m_PROP_DEADBAND;

        private readonly BacnetUnitsId units;

        public AnalogInput(int objectId, string name, string description, T presentValue, BacnetUnitsId units)
            : base(new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, (uint)objectId), name, description)
        {
            internal_PROP_PRESENT_VALUE = presentValue;
            this.units = units;
        }

        public uint PROP_EVENT_STATE
        {
            get { return (uint)BacnetEventStates.EVENT_STATE_NORMAL; }
        }

        public uint PROP_UNITS
        {
            get { return (uint)units; }
        }

        /// <summary>
        /// The stand-in reports nothing over a network.
        /// </summary>
        public void Enable_Reporting(bool enable)
        {
        }
    }

    public class BinaryInput : BaCSharpObject
    {
        /// <summary>
        /// 1 active, 0 inactive.
        /// </summary>
        public uint internal_PROP_PRESENT_VALUE;

        public BinaryInput(int objectId, string name, string description, bool presentValue)
            : base(new BacnetObjectId(BacnetObjectTypes.OBJECT_BINARY_INPUT, (uint)objectId), name, description)
        {
            internal_PROP_PRESENT_VALUE = presentValue ? 1u : 0u;
        }

        public uint PROP_PRESENT_VALUE
        {
            get { return internal_PROP_PRESENT_VALUE; }
        }

        public uint PROP_EVENT_STATE
        {
            get { return (uint)BacnetEventStates.EVENT_STATE_NORMAL; }
        }

        /// <summary>
        /// Always normal polarity (0).
        /// </summary>
        public uint PROP_POLARITY
        {
            get { return 0; }
        }
    }

    /// <summary>
    /// The device and the objects it publishes.
    /// </summary>
    public class DeviceObject : BaCSharpObject
    {
        /// <summary>
        /// The last argument is accepted and not used by the stand-in.
        /// </summary>
        public DeviceObject(uint deviceId, string name, string description, bool option)
            : base(new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId), name, description)
        {
            ObjectsList = new List<BaCSharpObject>();
        }

        /// <summary>
        /// The objects in the order they were added.
        /// </summary>
        public List<BaCSharpObject> ObjectsList { get; private set; }

        public void AddBacnetObject(BaCSharpObject obj)
        {
            ObjectsList.Add(obj);
        }

        /// <summary>
        /// Nothing to do: the stand-in's objects are already the published state.
        /// </summary>
        public void Cli2Native()
        {
        }
    }

    /// <summary>
    /// Publishes one device at a time. With no network, publishing means keeping the device
    /// reachable here, so its present values can be read in-process.
    /// </summary>
    public static class BacnetActivity
    {
        private static readonly object padlock = new object();
        private static DeviceObject device;
        private static int port;

        /// <summary>
        /// The started device, or null when none is running.
        /// </summary>
        public static DeviceObject Device
        {
            get { lock (padlock) { return device; } }
        }

        /// <summary>
        /// The port the running device was started on, or 0.
        /// </summary>
        public static int Port
        {
            get { lock (padlock) { return port; } }
        }

        public static void StartActivity(DeviceObject deviceObject, int udpPort)
        {
            lock (padlock)
            {
                device = deviceObject;
                port = udpPort;
            }
        }

        public static void StopActivity()
        {
            lock (padlock)
            {
                device = null;
                port = 0;
            }
        }
    }
}
