// Stand-in for the device SDK (not served): application classes of Monnit (frame builders, SensorEdit).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Monnit
{
    /// <summary>
    /// Application lookup and the settings edit shared by every application.
    /// </summary>
    public class _ApplicationBase
    {
        /// <summary>
        /// Every application id is served by this class and its SensorEdit method.
        /// </summary>
        public static Type GetType(long applicationID)
        {
            return typeof(_ApplicationBase);
        }

        /// <summary>
        /// Writes each given value to the sensor property of the same name (converted to the
        /// property's type) through its setter, only when it differs; a null value is left alone.
        /// </summary>
        public static void SensorEdit(Monnit.Mine.ISensor sensor, double? Hysteresis, double? MinimumThreshold, double? MaximumThreshold)
        {
            SetProperty(sensor, "Hysteresis", Hysteresis);
            SetProperty(sensor, "MinimumThreshold", MinimumThreshold);
            SetProperty(sensor, "MaximumThreshold", MaximumThreshold);
        }

        private static void SetProperty(object target, string name, double? value)
        {
            if (value == null)
                return;

            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                return;

            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object converted = Convert.ChangeType(value.Value, type, CultureInfo.InvariantCulture);

            if (!Equals(property.GetValue(target), converted))
                property.SetValue(target, converted);
        }
    }

    /// <summary>
    /// Temperature application (2).
    /// </summary>
    public class TemperatureBase
    {
        /// <summary>
        /// 9 bytes: 0x20, sensor id (uint32 LE), calibration in hundredths of °C (int32 LE).
        /// </summary>
        public static byte[] CalibrateFrame(long sensorID, double celsius)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)0x20);
                writer.Write(unchecked((uint)sensorID));
                writer.Write((int)Math.Round(celsius * 100));
                writer.Flush();
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Control unit application (two relays).
    /// </summary>
    public class Control_1Base
    {
        /// <summary>
        /// 14 bytes: 0x30, sensor id (uint32 LE), relay 1 state (int16 LE), relay 2 state (int16 LE),
        /// relay 1 seconds (uint16 LE), relay 2 seconds (uint16 LE), queue id (byte).
        /// </summary>
        public static byte[] ControlFrame(long sensorID, int relay1State, int relay2State, ushort relay1Seconds, ushort relay2Seconds, int queueID)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)0x30);
                writer.Write(unchecked((uint)sensorID));
                writer.Write(unchecked((short)relay1State));
                writer.Write(unchecked((short)relay2State));
                writer.Write(relay1Seconds);
                writer.Write(relay2Seconds);
                writer.Write(unchecked((byte)queueID));
                writer.Flush();
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Local alert application (display, light, horn, speaker, vibration).
    /// </summary>
    public class AttentionBase
    {
        private const int ChunkSize = 48;

        /// <summary>
        /// A header frame, then the UTF-8 bytes of messageText followed by those of
        /// appSpecificContent in text frames of at most 48 bytes of text each.
        /// Header (23 bytes): 0x40, sensor id (uint32 LE), message id (uint32 LE), display time
        /// (int32 LE), flags (bit 0 light, 1 smoke horn, 2 background, 3 speaker, 4 vibrate), message
        /// date (uint32 LE, Unix seconds UTC), messageText length (uint16 LE), appSpecificContent
        /// length (uint16 LE), number of text frames (byte).
        /// Text frame: 0x41, sensor id (uint32 LE), frame number from 1 (byte), number of text frames
        /// (byte), text bytes.
        /// </summary>
        public static List<byte[]> Message(long sensorID, long messageID, string messageText, int displayTime, bool isLightOn, bool isSmokeHornOn, bool isBackgroundOn, bool isSpeakerOn, bool isVibrateActive, DateTime messageDate, string appSpecificContent)
        {
            byte[] text = Encoding.UTF8.GetBytes(messageText ?? string.Empty);
            byte[] content = Encoding.UTF8.GetBytes(appSpecificContent ?? string.Empty);
            byte[] payload = new byte[text.Length + content.Length];
            Array.Copy(text, 0, payload, 0, text.Length);
            Array.Copy(content, 0, payload, text.Length, content.Length);

            int count = (payload.Length + ChunkSize - 1) / ChunkSize;
            if (count > 255 || text.Length > ushort.MaxValue || content.Length > ushort.MaxValue)
                throw new ArgumentException("Message text is too long.");

            byte flags = 0;
            if (isLightOn) flags |= 0x01;
            if (isSmokeHornOn) flags |= 0x02;
            if (isBackgroundOn) flags |= 0x04;
            if (isSpeakerOn) flags |= 0x08;
            if (isVibrateActive) flags |= 0x10;

            DateTime utc = messageDate.Kind == DateTimeKind.Local ? messageDate.ToUniversalTime() : messageDate;
            double seconds = (utc - DateTime.UnixEpoch).TotalSeconds;
            uint unixSeconds = seconds <= 0 ? 0 : seconds >= uint.MaxValue ? uint.MaxValue : (uint)seconds;

            var frames = new List<byte[]>();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)0x40);
                writer.Write(unchecked((uint)sensorID));
                writer.Write(unchecked((uint)messageID));
                writer.Write(displayTime);
                writer.Write(flags);
                writer.Write(unixSeconds);
                writer.Write((ushort)text.Length);
                writer.Write((ushort)content.Length);
                writer.Write((byte)count);
                writer.Flush();
                frames.Add(stream.ToArray());
            }

            for (int i = 0; i < count; i++)
            {
                int offset = i * ChunkSize;
                int length = Math.Min(ChunkSize, payload.Length - offset);
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((byte)0x41);
                    writer.Write(unchecked((uint)sensorID));
                    writer.Write((byte)(i + 1));
                    writer.Write((byte)count);
                    writer.Write(payload, offset, length);
                    writer.Flush();
                    frames.Add(stream.ToArray());
                }
            }

            return frames;
        }
    }
}
