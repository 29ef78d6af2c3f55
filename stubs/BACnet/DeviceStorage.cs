// Stand-in for the BACnet library's in-memory device storage (not served): objects and their properties kept in dictionaries.
using System.Collections.Generic;

namespace System.IO.BACnet.Storage
{
    /// <summary>
    /// Keeps each object's properties as written. Array indexes are not interpreted: a write
    /// replaces the whole value list of the property and a read returns it.
    /// Not thread-safe; callers lock the instance.
    /// </summary>
    public class DeviceStorage
    {
        public enum ErrorCodes
        {
            Good = 0,
            GenericError = -1,
            NotExist = -2,
            NotForMe = -3,
            WriteAccessDenied = -4,
            OutOfRange = -5
        }

        private readonly Dictionary<BacnetObjectId, Dictionary<BacnetPropertyIds, IList<BacnetValue>>> objects =
            new Dictionary<BacnetObjectId, Dictionary<BacnetPropertyIds, IList<BacnetValue>>>();

        public uint DeviceId { get; set; }

        /// <summary>
        /// Writes the present value of an analog or binary value object (priority not kept).
        /// Other objects or properties: NotForMe, so the caller falls back to WriteProperty.
        /// </summary>
        public ErrorCodes WriteCommandableProperty(BacnetObjectId object_id, BacnetPropertyIds property_id, BacnetValue value, byte priority)
        {
            if (property_id != BacnetPropertyIds.PROP_PRESENT_VALUE ||
                (object_id.type != BacnetObjectTypes.OBJECT_ANALOG_VALUE && object_id.type != BacnetObjectTypes.OBJECT_BINARY_VALUE))
                return ErrorCodes.NotForMe;
            return WriteProperty(object_id, property_id, 0, new List<BacnetValue> { value });
        }

        /// <summary>
        /// Replaces the value list of a property. With addIfNotExist an absent object or property
        /// is created; without it, writing to one is NotExist.
        /// </summary>
        public ErrorCodes WriteProperty(BacnetObjectId object_id, BacnetPropertyIds property_id, uint array_index, IList<BacnetValue> value, bool addIfNotExist = false)
        {
            Dictionary<BacnetPropertyIds, IList<BacnetValue>> properties;
            if (!objects.TryGetValue(object_id, out properties))
            {
                if (!addIfNotExist)
                    return ErrorCodes.NotExist;
                properties = new Dictionary<BacnetPropertyIds, IList<BacnetValue>>();
                objects.Add(object_id, properties);
            }
            if (!properties.ContainsKey(property_id) && !addIfNotExist)
                return ErrorCodes.NotExist;

            properties[property_id] = value == null ? new List<BacnetValue>() : new List<BacnetValue>(value);
            return ErrorCodes.Good;
        }

        public ErrorCodes ReadProperty(BacnetObjectId object_id, BacnetPropertyIds property_id, uint array_index, out IList<BacnetValue> value)
        {
            value = null;
            Dictionary<BacnetPropertyIds, IList<BacnetValue>> properties;
            if (!objects.TryGetValue(object_id, out properties))
                return ErrorCodes.NotExist;
            IList<BacnetValue> stored;
            if (!properties.TryGetValue(property_id, out stored))
                return ErrorCodes.NotExist;
            value = new List<BacnetValue>(stored);
            return ErrorCodes.Good;
        }

        /// <summary>
        /// Every property of the object, in the order they were first written. False for an
        /// unknown object.
        /// </summary>
        public bool ReadPropertyAll(BacnetObjectId object_id, out IList<BacnetPropertyValue> values)
        {
            values = null;
            Dictionary<BacnetPropertyIds, IList<BacnetValue>> properties;
            if (!objects.TryGetValue(object_id, out properties))
                return false;

            List<BacnetPropertyValue> result = new List<BacnetPropertyValue>();
            foreach (KeyValuePair<BacnetPropertyIds, IList<BacnetValue>> p in properties)
                result.Add(MakePropertyValue((uint)p.Key, p.Value));
            values = result;
            return true;
        }

        /// <summary>
        /// The requested properties the object has, in request order; PROP_ALL stands for all of
        /// them. False (and an empty list) for an unknown object.
        /// </summary>
        public bool ReadPropertyMultiple(BacnetObjectId object_id, IList<BacnetPropertyReference> properties, out IList<BacnetPropertyValue> values)
        {
            List<BacnetPropertyValue> result = new List<BacnetPropertyValue>();
            values = result;
            Dictionary<BacnetPropertyIds, IList<BacnetValue>> stored;
            if (!objects.TryGetValue(object_id, out stored))
                return false;

            foreach (BacnetPropertyReference reference in properties)
            {
                if (reference.propertyIdentifier == (uint)BacnetPropertyIds.PROP_ALL)
                {
                    foreach (KeyValuePair<BacnetPropertyIds, IList<BacnetValue>> p in stored)
                        result.Add(MakePropertyValue((uint)p.Key, p.Value));
                }
                else
                {
                    IList<BacnetValue> value;
                    if (stored.TryGetValue((BacnetPropertyIds)reference.propertyIdentifier, out value))
                        result.Add(MakePropertyValue(reference.propertyIdentifier, value));
                }
            }
            return true;
        }

        private static BacnetPropertyValue MakePropertyValue(uint property_id, IList<BacnetValue> value)
        {
            BacnetPropertyValue result = new BacnetPropertyValue();
            result.property.propertyIdentifier = property_id;
            result.property.propertyArrayIndex = uint.MaxValue; // the whole property
            result.value = new List<BacnetValue>(value);
            return result;
        }
    }
}
