// Stand-in for the BACnet library (not served): identifiers, values and bit strings, kept as plain data.
using System.Collections.Generic;
using System.Text;

namespace System.IO.BACnet
{
    /// <summary>
    /// The network address of a peer. The stand-in has no network, so it carries nothing.
    /// </summary>
    public class BacnetAddress
    {
    }

    /// <summary>
    /// Handed from GetSegmentBuffer to the response methods; the stand-in sends nothing, so it is empty.
    /// </summary>
    public class SegmentBuffer
    {
    }

    /// <summary>
    /// An object identifier. Two identifiers are equal when their type and instance are equal.
    /// </summary>
    public struct BacnetObjectId : IEquatable<BacnetObjectId>
    {
        public BacnetObjectTypes type;
        public uint instance;

        public BacnetObjectId(BacnetObjectTypes type, uint instance)
        {
            this.type = type;
            this.instance = instance;
        }

        public uint Instance
        {
            get { return instance; }
        }

        public bool Equals(BacnetObjectId other)
        {
            return type == other.type && instance == other.instance;
        }

        public override bool Equals(object obj)
        {
            return obj is BacnetObjectId && Equals((BacnetObjectId)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(type, instance);
        }

        public static bool operator ==(BacnetObjectId a, BacnetObjectId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(BacnetObjectId a, BacnetObjectId b)
        {
            return !a.Equals(b);
        }
    }

    public struct BacnetPropertyReference
    {
        public uint propertyIdentifier;
        public uint propertyArrayIndex;
    }

    /// <summary>
    /// A property value with its application tag, when one was given.
    /// </summary>
    public struct BacnetValue
    {
        public BacnetApplicationTags? Tag;
        public object Value;

        public BacnetValue(object value)
        {
            Tag = null;
            Value = value;
        }

        public BacnetValue(BacnetApplicationTags tag, object value)
        {
            Tag = tag;
            Value = value;
        }
    }

    public struct BacnetPropertyValue
    {
        public BacnetPropertyReference property;
        public IList<BacnetValue> value;
        public byte priority;
    }

    public struct BacnetReadAccessSpecification
    {
        public BacnetObjectId objectIdentifier;
        public IList<BacnetPropertyReference> propertyReferences;
    }

    public struct BacnetReadAccessResult
    {
        public BacnetObjectId objectIdentifier;
        public IList<BacnetPropertyValue> values;

        public BacnetReadAccessResult(BacnetObjectId objectIdentifier, IList<BacnetPropertyValue> values)
        {
            this.objectIdentifier = objectIdentifier;
            this.values = values;
        }
    }

    /// <summary>
    /// A string of bits, bit 0 first. SetBit changes this instance and grows it when needed.
    /// </summary>
    public class BacnetBitString
    {
        private readonly List<bool> bits = new List<bool>();

        /// <summary>
        /// Reads a text of '0' and '1' characters, the first character being bit 0.
        /// </summary>
        public static BacnetBitString Parse(string text)
        {
            BacnetBitString result = new BacnetBitString();
            foreach (char c in text)
            {
                if (c == '1')
                    result.bits.Add(true);
                else if (c == '0')
                    result.bits.Add(false);
                else
                    throw new FormatException("A bit string holds only '0' and '1': " + text);
            }
            return result;
        }

        public void SetBit(byte bit, bool value)
        {
            while (bits.Count <= bit)
                bits.Add(false);
            bits[bit] = value;
        }

        /// <summary>
        /// A bit beyond the end reads as false.
        /// </summary>
        public bool GetBit(byte bit)
        {
            return bit < bits.Count && bits[bit];
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(bits.Count);
            foreach (bool b in bits)
                sb.Append(b ? '1' : '0');
            return sb.ToString();
        }
    }
}
