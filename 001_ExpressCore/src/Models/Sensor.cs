/*
 * Models a persisted sensor record whose radio, schedule and profile settings live partly in
 * fields of this class and partly in the wrapped MineSensor object, with DBProp attributes tying
 * each one to a database column. Setters compare the old and new effective value and, unless
 * SuppressPropertyChangedEvent is set, call OnPropertyChanged. That call notifies listeners and
 * sets one of five configuration dirty flags, which IsDirty, CanUpdate and MarkClean then read or
 * clear. Load hands out instances from a 15-second TimedCache and switches events on. Save clamps
 * values through CheckLimits, folds second-group flags into the first for firmware below 2.0,
 * drops the cache entry and persists. NextCommunicationDate, EstimatedLinkMode and the time-of-day
 * helpers derive schedules from the stored intervals and from a bitmask of 15-minute slots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using Monnit.Mine;
using BaseApplication;
using RedefineImpossible;


namespace Express_Core.Models
{
    [DBClass("Sensor")]
    public class Sensor : BaseDBObject, ISensor, INotifyPropertyChanged, ISuppressPropertyChanged, Express_Core_Interfaces.IPluginSensor
    {

        /// <summary>
        /// Many properties read and write this object directly. Replacing it, as Create does,
        /// changes all of those properties at once, while values kept in fields of this class stay
        /// as they were.
        /// </summary>
        public Monnit.Mine.Sensor MineSensor;
        public Sensor()
        {
            // Starts with a placeholder of sensor ID 0, so properties that forward to MineSensor
            // return its values until a load or Create replaces or fills it.
            MineSensor = new Monnit.Mine.Sensor(0, eSensorApplication.GenericGateway, "0.0.0.0", "GEN2");
        }

        public static Sensor Create(Monnit.Mine.Sensor mineSensor)
        {
            // Load returns null for an ID of zero or below, or for one found in neither the cache
            // nor the database, and the next assignment then throws. Callers therefore need an
            // existing sensor. The instance may be the cached one shared with other callers, and
            // its MineSensor is swapped for all of them.
            var returnValue = Load(mineSensor.SensorID);
            returnValue.MineSensor = mineSensor;
            return returnValue;
        }

        /// <summary>
        /// True from construction, so values assigned to a new object raise no notifications and
        /// set no dirty flags. Load and EnablePropertyChangedEvent set it to false.
        /// </summary>
        private bool _SuppressPropertyChangedEvent = true;
        public bool SuppressPropertyChangedEvent
        {
            get { return _SuppressPropertyChangedEvent; }
            set { _SuppressPropertyChangedEvent = value; }
        }


        [DBProp("SensorID", IsPrimaryKey = true)]
        public long SensorID
        {
            // The primary key lives on MineSensor. It is also the number in the Sensor_{id} cache
            // key used by Load, AddToCache and Save.
            get { return MineSensor.SensorID; }
            set { MineSensor.SensorID = value; }
        }


        [DBForeignKey("Application", "ApplicationID")]
        [DBProp("ApplicationID", AllowNull = false)]
        public eSensorApplication Application
        {
            get { return MineSensor.Application; }
            set
            {
                // The values are compared as integers before and after, so only a real change
                // notifies. Both this setter and ApplicationID raise the name ApplicationID, which
                // OnPropertyChanged does not map to any dirty flag.
                var prevValue = Application.ToInt();
                MineSensor.Application = value;

                if (prevValue != Application.ToInt() && !SuppressPropertyChangedEvent) OnPropertyChanged("ApplicationID");
            }
        }
        public long ApplicationID
        {
            get { return ((int)MineSensor.Application).ToLong(); }
            set
            {
                var prevValue = Application.ToInt();
                // The long is cast straight to the enum, so any number is stored without a check
                // against the defined values.
                MineSensor.Application = (eSensorApplication)value;

                if (prevValue != Application.ToInt() && !SuppressPropertyChangedEvent) OnPropertyChanged("ApplicationID");
            }
        }

        private DateTime _CreateDate = DateTime.UtcNow;
        [DBProp("CreateDate")]
        public DateTime CreateDate
        {
            get { return _CreateDate; }
            set { _CreateDate = value; }
        }

        string _SensorName = String.Empty;
        [DBProp("SensorName", AllowNull = false, MaxLength = 255, International = true)]
        public string SensorName
        {
            get { return _SensorName; }
            set
            {
                var prevValue = SensorName;
                // Null is stored as an empty string, so the getter never returns null, and
                // assigning null to an empty name raises nothing.
                if (value == null) _SensorName = String.Empty;
                else _SensorName = value;

                if (prevValue != SensorName && !SuppressPropertyChangedEvent) OnPropertyChanged("SensorName");
            }
        }

        [DBProp("ReportInterval")]
        public double ReportInterval
        {
            get { return MineSensor.ReportInterval; }
            set
            {
                // Intervals are minutes, since NextCommunicationDate adds them with AddMinutes. A
                // change here, or to ActiveStateInterval, marks GeneralConfigDirty through
                // OnPropertyChanged. CheckLimits clamps both values only when Save runs.
                double prevValue = ReportInterval;

                MineSensor.ReportInterval = value;
                
                if (prevValue != ReportInterval && !SuppressPropertyChangedEvent) OnPropertyChanged("ReportInterval");
            }
        }

        [DBProp("ActiveStateInterval")]
        public double ActiveStateInterval
        {
            get { return MineSensor.ActiveStateInterval; }
            set
            {
                double prevValue = ActiveStateInterval;

                MineSensor.ActiveStateInterval = value;

                if (prevValue != ActiveStateInterval && !SuppressPropertyChangedEvent) OnPropertyChanged("ActiveStateInterval");
            }
        }

        /// <summary>
        /// int.MinValue is returned as is while unset. CheckLimits overwrites this value on every
        /// Save with twice the report interval plus five.
        /// </summary>
        int _MinimumCommunicationFrequency = int.MinValue;
        [DBProp("MinimumCommunicationFrequency")]
        public int MinimumCommunicationFrequency
        {
            get { return _MinimumCommunicationFrequency; }
            set
            {
                var prevValue = MinimumCommunicationFrequency;
                _MinimumCommunicationFrequency = value;
                if (prevValue != MinimumCommunicationFrequency && !SuppressPropertyChangedEvent) OnPropertyChanged("MinimumCommunicationFrequency");
            }
        }

        /// <summary>
        /// NextCommunicationDate and EstimatedLinkMode read the backing field directly and add
        /// intervals to it. DateTime.MinValue makes NextCommunicationDate return MinValue through
        /// its one-day cut-off.
        /// </summary>
        DateTime _LastCommunicationDate = DateTime.MinValue;
        [DBProp("LastCommunicationDate", AutoUpdate = false)]
        public DateTime LastCommunicationDate
        {
            get { return _LastCommunicationDate; }
            set
            {
                var prevValue = LastCommunicationDate;
                _LastCommunicationDate = value;
                if (prevValue != LastCommunicationDate && !SuppressPropertyChangedEvent) OnPropertyChanged("LastCommunicationDate");
                if (prevValue != LastCommunicationDate && !SuppressPropertyChangedEvent) OnPropertyChanged("SensorID");

            }
        }

        System.Guid _LastDataMessageGUID = System.Guid.Empty;
        [DBProp("LastDataMessageGUID", AutoUpdate = false)]
        public System.Guid LastDataMessageGUID
        {
            get { return _LastDataMessageGUID; }
            set
            {
                // When the GUID changes with events on, the cached message is cleared through the
                // LastDataMessage setter. That setter also calls
                // DataMessage.ClearLastBySensorQuick, and because it receives null it does not
                // write the GUID back. With events suppressed only the field changes, and the
                // LastDataMessage getter sees the mismatch on its next read and reloads.
                var prevValue = _LastDataMessageGUID;
                _LastDataMessageGUID = value;
                if (prevValue != LastDataMessageGUID && !SuppressPropertyChangedEvent)
                {
                    OnPropertyChanged("LastDataMessageGUID");
                    LastDataMessage = null;
                    OnPropertyChanged("LastDataMessage");
                }
            }
        }

        [DBProp("SensorPrint", AllowNull = true)]
        public byte[] SensorPrint
        {
            get
            {
                return MineSensor.SensorPrint;
            }
            set
            {
                // The comparison must run before assigning, because EqualToSensorPrint reads the
                // current print. It returns false when either side is null, so assigning null, or
                // assigning anything while the print is null, always counts as a change.
                bool changeEvent = false;
                if (!SuppressPropertyChangedEvent && !EqualToSensorPrint(value)) changeEvent = true;
                MineSensor.SensorPrint = value;
                if (changeEvent) OnPropertyChanged("SensorPrint");
            }
        }

        public Boolean EqualToSensorPrint(byte[] value)
        {
            // Compares byte by byte, and two nulls count as unequal. Example: {1,2} against {1,2}
            // gives true, while {1,2} against {1,2,0} gives false on length alone.
            if (value == null) return false;
            if (SensorPrint == null) return false;
            if (value.Length != SensorPrint.Length) return false;
            for (int i = 0; i < SensorPrint.Length; i++)
            {
                if (value[i] != SensorPrint[i]) return false;
            }
            return true;
        }

        public Boolean SensorPrintActive
        {
            get
            {
                // True as soon as any byte is non-zero. A null, empty or all-zero print counts as
                // inactive.
                if (SensorPrint == null) return false;
                for (int i = 0; i < SensorPrint.Length; i++)
                {
                    if (SensorPrint[i] != 0x0) return true;
                }
                return false;
            }
        }

        [DBProp("PendingActionControlCommand", AllowNull = false, DefaultValue = false)]
        public bool PendingActionControlCommand
        {
            get { return MineSensor.PendingActionControlCommand; }
            set
            {
                // Stored on MineSensor. MarkClean clears it with the dirty flags, and CanUpdate
                // checks it only for applications other than LTE and PoE.
                var prevValue = MineSensor.PendingActionControlCommand;
                MineSensor.PendingActionControlCommand = value;
                if (prevValue != value && !SuppressPropertyChangedEvent) OnPropertyChanged("PendingActionControlCommand");
            }
        }

        bool _IsActive = false;
        [DBProp("IsActive", AllowNull = false, DefaultValue = true)]
        public bool IsActive
        {
            get { return _IsActive; }
            set
            {
                var prevValue = IsActive;
                _IsActive = value;
                if (prevValue != IsActive && !SuppressPropertyChangedEvent) OnPropertyChanged("IsActive");
            }
        }

        /// <summary>
        /// long.MinValue marks this as unset. The setter raises no notification, and IsPoESensor
        /// and IsLTESensor compare the value with fixed type IDs.
        /// </summary>
        long _SensorTypeID = long.MinValue;
        [DBProp("SensorTypeID")]
        [DBForeignKey("SensorType", "SensorTypeID")]
        public long SensorTypeID
        {
            get { return _SensorTypeID; }
            set { _SensorTypeID = value; }
        }

        public bool IsPoESensor
        {
            get { return SensorTypeID == 6; }
        }

        public bool IsLTESensor
        {
            get { return SensorTypeID == 7; }
        }

        [DBProp("IsDirty", AllowNull = false, DefaultValue = false)]
        public bool GeneralConfigDirty
        {
            get { return MineSensor.GeneralConfigDirty; }
            set
            {
                // Notifies under its own name and under IsDirty, the column name in its DBProp.
                // Neither name is mapped in OnPropertyChanged, so setting a flag never sets
                // another flag.
                bool prevValue = MineSensor.GeneralConfigDirty;
                MineSensor.GeneralConfigDirty = value;
                if (prevValue != MineSensor.GeneralConfigDirty && !SuppressPropertyChangedEvent) OnPropertyChanged("GeneralConfigDirty");
                if (prevValue != MineSensor.GeneralConfigDirty && !SuppressPropertyChangedEvent) OnPropertyChanged("IsDirty");
            }
        }

        [DBProp("IsDirtyGeneral2", AllowNull = false, DefaultValue = false)]
        public bool GeneralConfig2Dirty
        {
            get { return MineSensor.GeneralConfig2Dirty; }
            set
            {
                bool prevValue =  MineSensor.GeneralConfig2Dirty;
                MineSensor.GeneralConfig2Dirty = value;
                if (prevValue != MineSensor.GeneralConfig2Dirty && !SuppressPropertyChangedEvent) OnPropertyChanged("GeneralConfig2Dirty");
            }
        }

        /// <summary>
        /// This flag is a field of this class, while the other four dirty flags are stored on
        /// MineSensor. IsDirty reads the field directly.
        /// </summary>
        bool _GeneralConfig3Dirty = false;
        [DBProp("IsDirtyGeneral3", AllowNull = false, DefaultValue = false)]
        public bool GeneralConfig3Dirty
        {
            get { return _GeneralConfig3Dirty; }
            set
            {
                bool prevValue = _GeneralConfig3Dirty;
                _GeneralConfig3Dirty = value;
                if (prevValue != _GeneralConfig3Dirty && !SuppressPropertyChangedEvent) OnPropertyChanged("GeneralConfig3Dirty");
            }
        }

        long _ChannelMask = long.MinValue;
        [DBProp("ChannelMask", AllowNull = true)]
        
        public long ChannelMask
        {
            get
            {
                // long.MinValue stands for unset and reads as 0xffffffff (4294967295). The setter
                // compares effective values, so assigning 0xffffffff to an unset mask raises
                // nothing and leaves GeneralConfigDirty alone.
                if (_ChannelMask == long.MinValue) return 0xffffffff; 
                return _ChannelMask; 
            }
            set
            {
                var prevValue = ChannelMask;
                _ChannelMask = value;
                if (prevValue != ChannelMask && !SuppressPropertyChangedEvent) OnPropertyChanged("ChannelMask");
            }
        }

        int _StandardMessageDelay = int.MinValue;
        [DBProp("StandardMessageDelay", AllowNull = true)]
        public int StandardMessageDelay
        {
            get 
            {
                // int.MinValue reads as 50 here. The link, test, hop, retry and recovery
                // properties below use the same convention with defaults of 2, 1, 10, 1, 2 and 2.
                // Each setter compares getter results, so assigning the default to an unset value
                // raises nothing.
                if (_StandardMessageDelay == int.MinValue) return 50;
                return _StandardMessageDelay; 
            }
            set
            {
                var prevValue = StandardMessageDelay;
                _StandardMessageDelay = value;
                if (prevValue != StandardMessageDelay && !SuppressPropertyChangedEvent) OnPropertyChanged("StandardMessageDelay");
            }
        }

        [DBProp("TransmitIntervalLink", AllowNull = true)]
        public int TransmitIntervalLink
        {
            get 
            {
                // Forwards to MineSensor. NextCommunicationDate uses this as the retry step once
                // the report intervals run out.
                if (MineSensor.TransmitIntervalLink == int.MinValue) return 2;
                return MineSensor.TransmitIntervalLink; 
            }
            set
            {
                var prevValue = TransmitIntervalLink;
                MineSensor.TransmitIntervalLink = value;
                if (prevValue != TransmitIntervalLink && !SuppressPropertyChangedEvent) OnPropertyChanged("TransmitIntervalLink");
            }
        }

        int _TransmitIntervalTest = int.MinValue;
        [DBProp("TransmitIntervalTest", AllowNull = true)]
        public int TransmitIntervalTest
        {
            get 
            {
                if (_TransmitIntervalTest == int.MinValue) return 1;
                return _TransmitIntervalTest; 
            }
            set
            {
                var prevValue = TransmitIntervalTest;
                _TransmitIntervalTest = value;
                if (prevValue != TransmitIntervalTest && !SuppressPropertyChangedEvent) OnPropertyChanged("TransmitIntervalTest");
            }
        }

        int _TestTransmitCount = int.MinValue;
        [DBProp("TestTransmitCount", AllowNull = true)]
        public int TestTransmitCount
        {
            get 
            {
                if (_TestTransmitCount == int.MinValue) return 10;
                return _TestTransmitCount; 
            }
            set
            {
                var prevValue = TestTransmitCount;
                _TestTransmitCount = value;
                if (prevValue != TestTransmitCount && !SuppressPropertyChangedEvent) OnPropertyChanged("TestTransmitCount");
            }
        }

        int _MaximumNetworkHops = int.MinValue;
        [DBProp("MaximumNetworkHops", AllowNull = true)]
        public int MaximumNetworkHops
        {
            get 
            {
                if (_MaximumNetworkHops == int.MinValue) return 1;
                return _MaximumNetworkHops; 
            }
            set
            {
                var prevValue = MaximumNetworkHops;
                _MaximumNetworkHops = value;
                if (prevValue != MaximumNetworkHops && !SuppressPropertyChangedEvent) OnPropertyChanged("MaximumNetworkHops");
            }
        }

        int _RetryCount = int.MinValue;
        [DBProp("RetryCount", AllowNull = true)]
        public int RetryCount
        {
            get
            {
                // Reads and writes MineSensor.RetryCount. NextCommunicationDate and
                // EstimatedLinkMode add RetryCount − 1 report intervals before they treat the
                // sensor as overdue, so the default of 2 allows one extra interval.
                if (MineSensor.RetryCount == int.MinValue) return 2;
                return MineSensor.RetryCount; 
            }
            set
            {
                var prevValue = RetryCount;
                MineSensor.RetryCount = value;
                if (prevValue != RetryCount && !SuppressPropertyChangedEvent) OnPropertyChanged("RetryCount");
            }
        }

        [DBProp("Recovery", AllowNull = true)]
        public int Recovery
        {
            get 
            {
                // A change here, like one to RetryCount, maps to GeneralConfig2Dirty.
                if (MineSensor.Recovery == int.MinValue) return 2;
                return MineSensor.Recovery; 
            }
            set
            {
                var prevValue = Recovery;
                MineSensor.Recovery = value;
                if (prevValue != Recovery && !SuppressPropertyChangedEvent) OnPropertyChanged("Recovery");
            }
        }

        /// <summary>
        /// Backing array for the active-slot mask. It may hold null or a wrong-length array,
        /// because the getter repairs it on each read.
        /// </summary>
        byte[] _TimeOfDayActive;
        [DBProp("TimeOfDayActive", AllowNull = true)]
        public byte[] TimeOfDayActive
        {
            get
            {

                // The getter repairs the stored mask before returning it. A null, a Gen1 mask that
                // is not 12 bytes, a Gen2 mask that is not 14 bytes, or a mask of all zeros is
                // replaced by DefaultTimeOfDayBytes. A mask of any other generation is checked
                // only for null and all zeros. The replacement goes into the field, so a read can
                // change state without a notification.
                if (_TimeOfDayActive == null)
                    _TimeOfDayActive = DefaultTimeOfDayBytes(GenerationType);

                if (_TimeOfDayActive.Length != 12 && GenerationType.ToUpper() == "GEN1")
                    _TimeOfDayActive = DefaultTimeOfDayBytes(GenerationType);

                if (_TimeOfDayActive.Length != 14 && GenerationType.ToUpper() == "GEN2")
                    _TimeOfDayActive = DefaultTimeOfDayBytes(GenerationType);

                // An all-zero mask is treated like an unset one and becomes the default, so a mask
                // of zeros can never be read back.
                bool resetTOD = true;
                for (int i = 0; i < _TimeOfDayActive.Length; i++)
                {
                    if (_TimeOfDayActive[i] != 0) resetTOD = false;
                }
                if (resetTOD)
                    _TimeOfDayActive = DefaultTimeOfDayBytes(GenerationType);

                // The live array is returned, so callers that write into it, as
                // SetPartialTimeOfDayActive does, change the stored mask without passing through
                // the setter.
                return _TimeOfDayActive;
            }
            set
            {
                // Compared with the current mask before assigning. A null counts as changed.
                bool changeEvent = false;
                if (!SuppressPropertyChangedEvent && (value == null || !System.Linq.Enumerable.SequenceEqual(value, TimeOfDayActive))) changeEvent = true;
                // A null stored here turns back into the default mask on the next read.
                _TimeOfDayActive = value;
                if (changeEvent) OnPropertyChanged("TimeOfDayActive");
            }
        }

        /// <summary>
        /// Any generation string other than GEN2, in any case, gets 12 bytes, and GEN2 gets 14.
        /// 281474976710655 is 2^48 − 1, so on a little-endian host the first six bytes of its
        /// BitConverter output are 0xFF. Both masks are therefore all 0xFF. With no 0-to-1 or
        /// 1-to-0 edge in such a mask, ActiveStartTime and ActiveEndTime both return zero, and
        /// IsInSleepWindow reports no sleep window.
        /// </summary>
        public static byte[] DefaultTimeOfDayBytes(string GenerationType)
        {
            byte[] bytes = null;

            if (GenerationType.ToUpper() != "GEN2")
            {
                bytes = new byte[12];
                Array.Copy(BitConverter.GetBytes(281474976710655), 0, bytes, 0, 6);
                Array.Copy(BitConverter.GetBytes(281474976710655), 0, bytes, 6, 6);
            }
            else
            {
                bytes = new byte[14];
                Array.Copy(BitConverter.GetBytes(281474976710655), 0, bytes, 0, 6);
                Array.Copy(BitConverter.GetBytes(ulong.MaxValue), 0, bytes, 6, 8);
            }

            return bytes;
        }

        /// <summary>
        /// Builds exactly the same bytes as DefaultTimeOfDayBytes for the same generation string.
        /// </summary>
        public static byte[] DefaultTimeZoneBytes(string GenerationType)
        {
            byte[] bytes = null;

            if (GenerationType.ToUpper() != "GEN2")
            {
                bytes = new byte[12];
                Array.Copy(BitConverter.GetBytes(281474976710655), 0, bytes, 0, 6);
                Array.Copy(BitConverter.GetBytes(281474976710655), 0, bytes, 6, 6);
            }
            else
            {
                bytes = new byte[14];
                Array.Copy(BitConverter.GetBytes(281474976710655), 0, bytes, 0, 6);
                Array.Copy(BitConverter.GetBytes(ulong.MaxValue), 0, bytes, 6, 8);
            }

            return bytes;
        }


        /// <summary>
        /// Starts at 0xFF (255), matching its column default. A change marks GeneralConfig3Dirty.
        /// </summary>
        int _ListenBeforeTalkValue = 0xFF;
        [DBProp("ListenBeforeTalkValue", DefaultValue = 0xFF, AllowNull = false)]
        public int ListenBeforeTalkValue
        {
            get { return _ListenBeforeTalkValue; }
            set
            {
                var prevValue = ListenBeforeTalkValue;
                _ListenBeforeTalkValue = value;
                if (prevValue != ListenBeforeTalkValue && !SuppressPropertyChangedEvent) OnPropertyChanged("ListenBeforeTalkValue");
            }
        }

        int _LinkAcceptance = -50;
        [DBProp("LinkAcceptance", DefaultValue = -50)]
        public int LinkAcceptance
        {
            get { return _LinkAcceptance; }
            set
            {
                // Values outside -110 to -30 inclusive are replaced by -50 before the comparison.
                // For example, -20 or -120 is stored as -50, and doing that when the value is
                // already -50 raises nothing.
                if (value > -30 || value < -110) value = -50;

                var prevValue = LinkAcceptance;
                _LinkAcceptance = value;
                if (prevValue != LinkAcceptance && !SuppressPropertyChangedEvent) OnPropertyChanged("LinkAcceptance");
            }
        }

        int _CrystalStartTime = 3;
        [DBProp("CrystalStartTime", DefaultValue = 3)]
        public int CrystalStartTime
        {
            get { return _CrystalStartTime; }
            set
            {
                var prevValue = CrystalStartTime;
                _CrystalStartTime = value;
                if (prevValue != CrystalStartTime && !SuppressPropertyChangedEvent) OnPropertyChanged("CrystalStartTime");
            }
        }

        /// <summary>
        /// From here through UrgentRetries the fields start at int.MinValue and the getters return
        /// that sentinel unchanged. The DBProp DefaultValue is the only other default given. Every
        /// change in this block maps to GeneralConfig3Dirty.
        /// </summary>
        int _DMExchangeDelayMultiple = int.MinValue;
        [DBProp("DMExchangeDelayMultiple", DefaultValue = 1)]
        public int DMExchangeDelayMultiple
        {
            get { return _DMExchangeDelayMultiple; }
            set
            {
                var prevValue = DMExchangeDelayMultiple;
                _DMExchangeDelayMultiple = value;
                if (prevValue != DMExchangeDelayMultiple && !SuppressPropertyChangedEvent) OnPropertyChanged("DMExchangeDelayMultiple");
            }
        }
        long _SHID1 = int.MinValue;
        [DBProp("SHID1", DefaultValue = 0xFFFFFFFF)]
        public long SHID1
        {
            get { return _SHID1; }
            set
            {
                var prevValue = SHID1;
                _SHID1 = value;
                if (prevValue != SHID1 && !SuppressPropertyChangedEvent) OnPropertyChanged("SHID1");
            }
        }

        long _SHID2 = int.MinValue;
        [DBProp("SHID2", DefaultValue = 0xFFFFFFFF)]
        public long SHID2
        {
            get { return _SHID2; }
            set
            {
                var prevValue = SHID2;
                _SHID2 = value;
                if (prevValue != SHID2 && !SuppressPropertyChangedEvent) OnPropertyChanged("SHID2");
            }
        }

        int _CryptRequired = int.MinValue;
        [DBProp("CryptRequired", DefaultValue = 0)]
        public int CryptRequired
        {
            get { return _CryptRequired; }
            set
            {
                var prevValue = CryptRequired;
                _CryptRequired = value;
                if (prevValue != CryptRequired && !SuppressPropertyChangedEvent) OnPropertyChanged("CryptRequired");
            }
        }

        int _Pingtime = int.MinValue;
        [DBProp("Pingtime", DefaultValue = 72)]
        public int Pingtime
        {
            get { return _Pingtime; }
            set
            {
                var prevValue = Pingtime;
                _Pingtime = value;
                if (prevValue != Pingtime && !SuppressPropertyChangedEvent) OnPropertyChanged("Pingtime");
            }
        }

        int _BSNUrgentDelay = int.MinValue;
        [DBProp("BSNUrgentDelay", DefaultValue = 20)]
        public int BSNUrgentDelay
        {
            get { return _BSNUrgentDelay; }
            set
            {
                var prevValue = BSNUrgentDelay;
                _BSNUrgentDelay = value;
                if (prevValue != BSNUrgentDelay && !SuppressPropertyChangedEvent) OnPropertyChanged("BSNUrgentDelay");
            }
        }

        int _UrgentRetries = int.MinValue;
        [DBProp("UrgentRetries", DefaultValue = 2)]
        public int UrgentRetries
        {
            get { return _UrgentRetries; }
            set
            {
                var prevValue = UrgentRetries;
                _UrgentRetries = value;
                if (prevValue != UrgentRetries && !SuppressPropertyChangedEvent) OnPropertyChanged("UrgentRetries");
            }
        }

        int _TransmitPower = int.MinValue;
        [DBProp("TransmitPower")]
        public int TransmitPower
        {
            get
            {
                // The default is filled on the first read while unset: 0xc9 (201), or 0xffff
                // (65535) when GenerationType equals "Gen2" exactly. That comparison is
                // case-sensitive, so "GEN2" takes the 0xc9 branch. The chosen value is written to
                // the field, so a later change of generation does not alter it.
                if (_TransmitPower == int.MinValue)
                {
                    _TransmitPower = 0xc9;
                    if (GenerationType == "Gen2")
                        _TransmitPower = 0xffff;
                }
                return _TransmitPower;
            }
            set
            {
                var prevValue = TransmitPower;
                _TransmitPower = value;
                if (prevValue != TransmitPower && !SuppressPropertyChangedEvent) OnPropertyChanged("TransmitPower");
            }
        }

        int _TransmitPowerOptions = int.MinValue;
        [DBProp("TransmitPowerOptions")]
        public int TransmitPowerOptions
        {
            get
            {
                // Takes the same lazy default as TransmitPower.
                if (_TransmitPowerOptions == int.MinValue)
                {
                    _TransmitPowerOptions = 0xc9;
                    if (GenerationType == "Gen2")
                        _TransmitPowerOptions = 0xffff;
                }
                return _TransmitPowerOptions;
            }
            set
            {
                var prevValue = TransmitPowerOptions;
                _TransmitPowerOptions = value;
                if (prevValue != TransmitPowerOptions && !SuppressPropertyChangedEvent) OnPropertyChanged("TransmitPowerOptions");
            }
        }


        int _ReceiveSensitivity = 0;
        [DBProp("ReceiveSensitivity", DefaultValue = 0)]
        public int ReceiveSensitivity
        {
            get { return _ReceiveSensitivity; }
            set
            {
                // Values outside 0 to 255 become 0, so 300 or -5 is stored as 0. No dirty flag is
                // mapped to this name.
                if (value > byte.MaxValue || value < 0) value = 0;
                var prevValue = ReceiveSensitivity;
                _ReceiveSensitivity = value;
                if (prevValue != ReceiveSensitivity && !SuppressPropertyChangedEvent) OnPropertyChanged("ReceiveSensitivity");
            }
        }

        /// <summary>
        /// These Read flags, and the ReadProfileConfig pair further down, have plain setters
        /// without notification and are not part of IsDirty or MarkClean.
        /// </summary>
        bool _ReadGeneralConfig1 = false;
        [DBProp("ReadGeneralConfig1", AllowNull = false, DefaultValue = false)]
        public bool ReadGeneralConfig1
        {
            get { return _ReadGeneralConfig1; }
            set { _ReadGeneralConfig1 = value; }
        }

        bool _ReadGeneralConfig2 = false;
        [DBProp("ReadGeneralConfig2", AllowNull = false, DefaultValue = false)]
        public bool ReadGeneralConfig2
        {
            get { return _ReadGeneralConfig2; }
            set { _ReadGeneralConfig2 = value; }
        }

        bool _ReadGeneralConfig3 = false;
        [DBProp("ReadGeneralConfig3", AllowNull = false, DefaultValue = false)]
        public bool ReadGeneralConfig3
        {
            get { return _ReadGeneralConfig3; }
            set { _ReadGeneralConfig3 = value; }
        }

        int _TimeOffset = 0;
        [DBProp("TimeOffset", AllowNull = false, DefaultValue = 0)]
        public int TimeOffset
        {
            get { return _TimeOffset; }
            set
            {
                bool changeEvent = false;
                if (_TimeOffset != value && !SuppressPropertyChangedEvent) changeEvent = true;
                _TimeOffset = value;
                if (changeEvent) OnPropertyChanged("TimeOffset");
            }
        }

        /// <summary>
        /// SetTimeOfDayActive sets this to 1 when it writes a window and to 0 when it resets the
        /// mask. With events on, either change marks GeneralConfig3Dirty.
        /// </summary>
        int _TimeOfDayControl = 0;
        [DBProp("TimeOfDayControl", AllowNull = false, DefaultValue = 0)]
        public int TimeOfDayControl
        {
            get { return _TimeOfDayControl; }
            set
            {
                bool changeEvent = false;
                if (_TimeOfDayControl != value && !SuppressPropertyChangedEvent) changeEvent = true;
                _TimeOfDayControl = value;
                if (changeEvent) OnPropertyChanged("TimeOfDayControl");

            }
        }

        [DBProp("IsDirtyProfile", AllowNull = false, DefaultValue = false)]
        public bool ProfileConfigDirty
        {
            get { return MineSensor.ProfileConfigDirty; }
            set
            {
                // Stored on MineSensor like the General and General2 flags. A change raises only
                // its own name.
                bool prevValue = MineSensor.ProfileConfigDirty;
                MineSensor.ProfileConfigDirty = value;
                if (prevValue != MineSensor.ProfileConfigDirty && !SuppressPropertyChangedEvent) OnPropertyChanged("ProfileConfigDirty");
            }
        }

        [DBProp("IsDirtyProfile2", AllowNull = false, DefaultValue = false)]
        public bool ProfileConfig2Dirty
        {
            get { return MineSensor.ProfileConfig2Dirty; }
            set
            {
                bool prevValue = MineSensor.ProfileConfig2Dirty;
                MineSensor.ProfileConfig2Dirty = value;
                if (prevValue != MineSensor.ProfileConfig2Dirty && !SuppressPropertyChangedEvent) OnPropertyChanged("ProfileConfig2Dirty");
            }
        }

        bool _ReadProfileConfig1 = false;
        [DBProp("ReadProfileConfig1", AllowNull = false, DefaultValue = false)]
        public bool ReadProfileConfig1
        {
            get { return _ReadProfileConfig1; }
            set { _ReadProfileConfig1 = value; }
        }

        bool _ReadProfileConfig2 = false;
        [DBProp("ReadProfileConfig2", AllowNull = false, DefaultValue = false)]
        public bool ReadProfileConfig2
        {
            get { return _ReadProfileConfig2; }
            set { _ReadProfileConfig2 = value; }
        }

        /// <summary>
        /// Stored on MineSensor. CheckLimits keeps it between 1 and 250, and lowers it further so
        /// that neither interval divided by it falls below 0.017.
        /// </summary>
        [DBProp("MeasurementsPerTransmission", AllowNull = true)]
        public int MeasurementsPerTransmission
        {
            get { return MineSensor.MeasurementsPerTransmission; }
            set
            {
                var prevValue = MineSensor.MeasurementsPerTransmission;
                MineSensor.MeasurementsPerTransmission = value;
                if (prevValue != MineSensor.MeasurementsPerTransmission && !SuppressPropertyChangedEvent) OnPropertyChanged("MeasurementsPerTransmission");
            }
        }


        /// <summary>
        /// From here through BiStable each property forwards to MineSensor and compares the
        /// MineSensor value before and after. OnPropertyChanged maps Calibration1 to Calibration4
        /// to ProfileConfig2Dirty and the rest to ProfileConfigDirty.
        /// </summary>
        [DBProp("Hysteresis", AllowNull = true)]
        public long Hysteresis
        {
            get { return MineSensor.Hysteresis;}
            set
            {
                var prevValue = MineSensor.Hysteresis;
                MineSensor.Hysteresis = value;
                if (prevValue != MineSensor.Hysteresis && !SuppressPropertyChangedEvent) OnPropertyChanged("Hysteresis");
            }
        }


        [DBProp("MinimumThreshold", AllowNull = true)]
        public long MinimumThreshold
        {
            get { return MineSensor.MinimumThreshold; }
            set
            {
                var prevValue = MineSensor.MinimumThreshold;
                MineSensor.MinimumThreshold = value;
                if (prevValue != MineSensor.MinimumThreshold && !SuppressPropertyChangedEvent) OnPropertyChanged("MinimumThreshold");
            }
        }


        [DBProp("MaximumThreshold", AllowNull = true)]
        public long MaximumThreshold
        {
            get { return MineSensor.MaximumThreshold; }
            set
            {
                long prevValue = MineSensor.MaximumThreshold;
                MineSensor.MaximumThreshold = value;
                if (prevValue != MineSensor.MaximumThreshold && !SuppressPropertyChangedEvent) OnPropertyChanged("MaximumThreshold");
            }
        }

        [DBProp("Calibration1", AllowNull = true)]
        public long Calibration1
        {
            get { return MineSensor.Calibration1; }
            set
            {
                var prevValue = MineSensor.Calibration1;
                MineSensor.Calibration1 = value;
                if (prevValue != MineSensor.Calibration1 && !SuppressPropertyChangedEvent) OnPropertyChanged("Calibration1");
            }
        }

        [DBProp("Calibration2", AllowNull = true)]
        public long Calibration2
        {
            get { return MineSensor.Calibration2; }
            set
            {
                var prevValue = MineSensor.Calibration2;
                MineSensor.Calibration2 = value;
                if (prevValue != MineSensor.Calibration2 && !SuppressPropertyChangedEvent) OnPropertyChanged("Calibration2");
            }
        }

        [DBProp("Calibration3", AllowNull = true)]
        public long Calibration3
        {
            get { return MineSensor.Calibration3; }
            set
            {
                var prevValue = MineSensor.Calibration3;
                MineSensor.Calibration3 = value;
                if (prevValue != MineSensor.Calibration3 && !SuppressPropertyChangedEvent) OnPropertyChanged("Calibration3");
            }
        }

        [DBProp("Calibration4", AllowNull = true)]
        public long Calibration4
        {
            get { return MineSensor.Calibration4; }
            set
            {
                var prevValue = MineSensor.Calibration4;
                MineSensor.Calibration4 = value;
                if (prevValue != MineSensor.Calibration4 && !SuppressPropertyChangedEvent) OnPropertyChanged("Calibration4");
            }
        }

        [DBProp("EventDetectionType", AllowNull = true)]
        public int EventDetectionType
        {
            get { return MineSensor.EventDetectionType; }
            set
            {
                var prevValue = MineSensor.EventDetectionType;
                MineSensor.EventDetectionType = value;
                if (prevValue != MineSensor.EventDetectionType && !SuppressPropertyChangedEvent) OnPropertyChanged("EventDetectionType");
            }
        }

        [DBProp("EventDetectionPeriod", AllowNull = true)]
        public int EventDetectionPeriod
        {
            get { return MineSensor.EventDetectionPeriod; }
            set
            {
                var prevValue = MineSensor.EventDetectionPeriod;
                MineSensor.EventDetectionPeriod = value;
                if (prevValue != MineSensor.EventDetectionPeriod && !SuppressPropertyChangedEvent) OnPropertyChanged("EventDetectionPeriod");
            }
        }

        [DBProp("EventDetectionCount", AllowNull = true)]
        public int EventDetectionCount
        {
            get { return MineSensor.EventDetectionCount; }
            set
            {
                var prevValue = MineSensor.EventDetectionCount;
                MineSensor.EventDetectionCount = value;
                if (prevValue != MineSensor.EventDetectionCount && !SuppressPropertyChangedEvent) OnPropertyChanged("EventDetectionCount");
            }
        }

        /// <summary>
        /// CheckLimits clamps this to 0 through 3600.
        /// </summary>
        [DBProp("RearmTime", AllowNull = true)]
        public int RearmTime
        {
            get { return MineSensor.RearmTime; }
            set
            {
                var prevValue = MineSensor.RearmTime;
                MineSensor.RearmTime = value;
                if (prevValue != MineSensor.RearmTime && !SuppressPropertyChangedEvent) OnPropertyChanged("RearmTime");
            }
        }

        [DBProp("BiStable", AllowNull = true)]
        public int BiStable
        {
            get { return MineSensor.BiStable; }
            set
            {
                var prevValue = MineSensor.BiStable;
                MineSensor.BiStable = value;
                if (prevValue != MineSensor.BiStable && !SuppressPropertyChangedEvent) OnPropertyChanged("BiStable");
            }
        }

        [DBProp("FirmwareVersion", AllowNull = true, MaxLength = 255)]
        public string FirmwareVersion
        {
            get
            {
                // An empty value is filled on read from the DefaultFirmwareVersion configuration
                // entry, or with "1.2" if that lookup throws, and the result is stored on
                // MineSensor. Save and NextCommunicationDate pass this string to System.Version,
                // which throws on text it cannot parse, so stored values need the dotted numeric
                // form.
                if (String.IsNullOrEmpty(MineSensor.FirmwareVersion))
                {
                    try
                    {
                        MineSensor.FirmwareVersion = ConfigData.FindValue("DefaultFirmwareVersion");
                    }
                    catch { MineSensor.FirmwareVersion = "1.2"; }
                }
                return MineSensor.FirmwareVersion;
            }
            set
            {
                // The earlier value is read through the getter, so an empty version is first
                // replaced by the default before the comparison. A null assignment stores an empty
                // string, which the next read again replaces.
                var prevValue = FirmwareVersion;
                if (value == null) MineSensor.FirmwareVersion = String.Empty;
                else MineSensor.FirmwareVersion = value;

                if (prevValue != FirmwareVersion && !SuppressPropertyChangedEvent) OnPropertyChanged("FirmwareVersion");
            }
        }

        string _RadioBand= String.Empty;
        [DBProp("RadioBand", AllowNull = true, MaxLength = 255)]
        public string RadioBand
        {
            get { return _RadioBand; }
            set
            {
                var prevValue = RadioBand;
                if (value == null) _RadioBand = String.Empty;
                else _RadioBand = value;

                if (prevValue != RadioBand && !SuppressPropertyChangedEvent) OnPropertyChanged("RadioBand");
            }
        }

        long _PowerSourceID = long.MinValue;
        [DBForeignKey("PowerSource", "PowerSourceID")]
        [DBProp("PowerSourceID", AllowNull = true)]
        public long PowerSourceID
        {
            get { return _PowerSourceID; }
            set
            {
                var prevValue = PowerSourceID;
                _PowerSourceID = value;
                if (prevValue != PowerSourceID && !SuppressPropertyChangedEvent) OnPropertyChanged("PowerSourceID");
            }
        }

        bool _IsSleeping = false;
        [DBProp("IsSleeping", DefaultValue = false)]
        public bool IsSleeping
        {
            get { return _IsSleeping; }
            set
            {
                var prevValue = IsSleeping;
                _IsSleeping = value;
                if (prevValue != IsSleeping && !SuppressPropertyChangedEvent) OnPropertyChanged("IsSleeping");
            }
        }

        string _ExternalID = String.Empty;
        [DBProp("ExternalID", AllowNull = true, MaxLength = 255)]
        public string ExternalID
        {
            get { return _ExternalID; }
            set
            {
                var prevValue = ExternalID;
                if (value == null) _ExternalID = String.Empty;                
                else _ExternalID = value;

                if (prevValue != ExternalID && !SuppressPropertyChangedEvent) OnPropertyChanged("ExternalID");
            }
        }

        eWitType _WitType = eWitType.Wit;
        [DBProp("eWitType", DefaultValue = 1)]
        public eWitType WitType
        {
            // Plain setter without notification. CanUpdate, NextCommunicationDate and Save each
            // treat eWitType.LTE differently from other types.
            get { return _WitType; }
            set { _WitType = value; }
        }

        bool _ForceToBootloader = false;
        [DBProp("ForceToBootloader")]
        public bool ForceToBootloader
        {
            get { return _ForceToBootloader; }
            set 
            { 
                var prevValue = ForceToBootloader;
                _ForceToBootloader = value;
                if (prevValue != ForceToBootloader) OnPropertyChanged("ForceToBootloader");
            }
        }

        bool _DataLog = false;
        [DBProp("DataLog", AllowNull = true)]
        public bool DataLog
        {
            get { return _DataLog; }
            set
            {
                var prevValue = DataLog;
                _DataLog = value;
                // A change sets DataLogChanged through OnPropertyChanged instead of a
                // configuration flag, so it does not affect IsDirty.
                if (prevValue != DataLog && !SuppressPropertyChangedEvent) OnPropertyChanged("DataLog");
            }
        }

        string _TagString = String.Empty;
        [DBProp("TagString", MaxLength = 2000, AllowNull = true)]
        public string TagString
        {
            get { return _TagString; }
            set
            {
                // Stores the pipe-separated tag list exactly as given. Tags parses it, and AddTag
                // and RemoveTag rebuild it.
                _TagString = value;
            }
        }


        bool _IsDeleted = false;
        [DBProp("IsDeleted")]
        public bool IsDeleted
        {
            get { return _IsDeleted; }
            set
            {
                _IsDeleted = value;
            }
        }

        bool _IsNewToNetwork = false;
        [DBProp("IsNewToNetwork")]
        public bool IsNewToNetwork
        {
            get { return _IsNewToNetwork; }
            set
            {
                _IsNewToNetwork = value;
            }
        }


        string _CalibrationCertification = String.Empty;
        [DBProp("CalibrationCertification", MaxLength = 255, AllowNull = true)]
        public string CalibrationCertification
        {
            get { return _CalibrationCertification; }
            set { _CalibrationCertification = value; }
        }

        DateTime _CalibrationCertificationValidUntil = DateTime.MinValue;
        [DBProp("CalibrationCertificationValidUntil", AllowNull = true)]
        public DateTime CalibrationCertificationValidUntil
        {
            get { return _CalibrationCertificationValidUntil; }
            set { _CalibrationCertificationValidUntil = value; }
        }

        long _CalibrationFacilityID = long.MinValue;
        [DBForeignKey("CalibrationFacility", "CalibrationFacilityID")]
        [DBProp("CalibrationFacilityID", AllowNull = true)]
        public long CalibrationFacilityID
        {
            get { return _CalibrationFacilityID; }
            set { _CalibrationFacilityID = value; }
        }

        long _ParentID = long.MinValue;
        [DBProp("ParentID", AllowNull = true)]
        public long ParentID
        {
            get { return _ParentID; }
            set { _ParentID = value; }
        }

        /// <summary>
        /// Defaults to a fixed date in the past, so isPaused is false until a later date is stored.
        /// </summary>
        DateTime _resumeNotificationDate = new DateTime(2010, 01, 1);
        [DBProp("resumeNotificationDate", AllowNull = true)]
        public DateTime resumeNotificationDate
        {
            get { return _resumeNotificationDate; }
            set { _resumeNotificationDate = value; }
        }

        long _SensorFirmwareID = long.MinValue;
        [DBProp("SensorFirmwareID")]
        [DBForeignKey("SensorFirmware","SensorFirmwareID")]
        public long SensorFirmwareID
        {
            get { return _SensorFirmwareID; }
            set { _SensorFirmwareID = value; }
        }

        bool _SendFirmwareUpdate = false;
        [DBProp("SendFirmwareUpdate")]
        public bool SendFirmwareUpdate
        {
            get { return _SendFirmwareUpdate; }
            set { _SendFirmwareUpdate = value; }
        }

        bool _FirmwareUpdateInProgress = false;
        [DBProp("FirmwareUpdateInProgress")]
        public bool FirmwareUpdateInProgress
        {
            get { return _FirmwareUpdateInProgress; }
            set { _FirmwareUpdateInProgress = value; }
        }


        [DBProp("GenerationType", MaxLength = 255, AllowNull = true)]
        public string GenerationType
        {
            get
            {
                // An empty or null value is replaced on read with "Gen1" and written to
                // MineSensor. Callers can therefore call ToUpper on the result, and most
                // comparisons here use the upper-case GEN1 or GEN2.
                if (String.IsNullOrEmpty(MineSensor.GenerationType))
                    MineSensor.GenerationType = "Gen1";
                return MineSensor.GenerationType;
            }
            set { MineSensor.GenerationType = value; }
        }

        long _SensorDisplayID = long.MinValue;
        [DBProp("SensorDisplayID")]
        [DBForeignKey("SensorDisplay", "SensorDisplayID")]
        public long SensorDisplayID
        {
            get { return _SensorDisplayID; }
            set { _SensorDisplayID = value; }
        }

        public bool isPaused()
        {
            // Compares against the current UTC time, so a stored future date pauses the sensor
            // until that moment passes.
            return resumeNotificationDate > DateTime.UtcNow;
        }

        public bool IsDirty
        {
            get
            {
                // True when any of the five configuration groups has unsent changes.
                // PendingActionControlCommand is not part of this, but CanUpdate checks it
                // separately.
                return GeneralConfigDirty || GeneralConfig2Dirty || _GeneralConfig3Dirty || ProfileConfigDirty ||
                       ProfileConfig2Dirty;
            }
        }

        public bool CanUpdate
        {
            get
            {
                // An LTE WitType is never updatable. For the LTE and PoE applications a pending
                // action control command does not block, so only the dirty groups and
                // ForceToBootloader count. Every other application is also blocked by
                // PendingActionControlCommand. ToXML reports the inverse of this value as
                // pendingTransaction.
                if (WitType.ToInt() == (int)eWitType.LTE)
                    return false;

                if (Application.ToInt() == (int)eSensorApplication.LTE || Application.ToInt() == (int)eSensorApplication.PoE)
                {
                    return (!IsDirty && !ForceToBootloader);
                }
                else
                {
                    return (!IsDirty && !PendingActionControlCommand && !ForceToBootloader);
                }
            }
        }

        public DateTime NextCommunicationDate
        {
            get
            {
                // When bit 0x02 of the last message's State is set, the step is
                // ActiveStateInterval instead of ReportInterval. Reading LastDataMessage can
                // trigger a database lookup.
                double reportInterval = this.ReportInterval;
                if (this.LastDataMessage != null)
                {
                    if ((LastDataMessage.State & 0x02) == 0x02)
                        reportInterval = this.ActiveStateInterval;
                }
                DateTime returnValue = _LastCommunicationDate.AddMinutes(reportInterval);

                // An expected date more than a day in the past gives DateTime.MinValue instead of
                // an estimate. For example, a last contact two days ago with a 10-minute interval
                // returns MinValue.
                if (returnValue < DateTime.UtcNow.AddDays(-1))
                    return DateTime.MinValue;

                int j;
                // Adds whole intervals until the estimate passes now or RetryCount − 1 steps are
                // used. For an LTE WitType the step cap is ignored, so this stage always reaches
                // the future. Example: last contact 10:00, interval 10, RetryCount 2, now 10:35.
                // The first estimate is 10:10, one step gives 10:20, and the cap stops it while
                // still in the past.
                for (j = 0; returnValue < DateTime.UtcNow && (j < (this.RetryCount - 1) || this.WitType.ToInt() == (int)eWitType.LTE); j++)
                    returnValue = returnValue.AddMinutes(reportInterval);
                bool isSub2_3_0_0 = this.GenerationType.ToUpper() == "GEN1" && new Version(this.FirmwareVersion) <= new Version(2, 3, 0, 0);

                if (isSub2_3_0_0)
                {
                    while (returnValue < DateTime.UtcNow)
                    {
                        // A negative link is reset to 2 through the property setter. With events
                        // on, this read therefore raises TransmitIntervalLink and marks
                        // GeneralConfigDirty.
                        if (this.TransmitIntervalLink < 0)
                            this.TransmitIntervalLink = 2;
                        // The loop relies on each step moving forward. A TransmitIntervalLink of 0
                        // adds nothing, so no estimate is given.
                        if (this.TransmitIntervalLink == 0)
                            return DateTime.MinValue;
                        // Links above 100 are minutes offset by 100, and smaller links are hours.
                        // So 130 steps by 30 minutes and 2 steps by 2 hours. Continuing the
                        // example, 10:20 with link 2 becomes 12:20.
                        if (this.TransmitIntervalLink > 100)
                            returnValue = returnValue.AddMinutes(this.TransmitIntervalLink - 100);
                        else
                            returnValue = returnValue.AddHours(this.TransmitIntervalLink);
                    }
                }
                else
                {
                    int i;
                    // Newer firmware retries after 1 minute, then after min(10, link), then after
                    // min(30, link), then after the full link interval each time. Example with
                    // link 60: +1, +10, +30, +60, +60 and so on. A link of 0 or below never
                    // advances the date, so no estimate is given.
                    for (i = 1; returnValue < DateTime.UtcNow; i++)
                    {
                        if (i == 1)
                        {
                            returnValue = returnValue.AddMinutes(1);
                            continue;
                        }
                        // This check comes after the first step, so the one-minute step is taken
                        // even when the link is 0 or below.
                        if (this.TransmitIntervalLink <= 0)
                            return DateTime.MinValue;
                        if (i == 2)
                        {
                            returnValue = returnValue.AddMinutes(10 < this.TransmitIntervalLink ? 10 : this.TransmitIntervalLink);
                            continue;
                        }
                        if (i == 3)
                        {
                            returnValue = returnValue.AddMinutes(30 < this.TransmitIntervalLink ? 30 : this.TransmitIntervalLink);
                            continue;
                        }
                        returnValue = returnValue.AddMinutes(this.TransmitIntervalLink);
                    }
                }


                // On the newer path with the default link of 2, the example's 10:20 steps to
                // 10:21, 10:23 and 10:25, then by 2 minutes until it passes the current time.
                return returnValue;
            }
        }

        public bool EstimatedLinkMode
        {
            get
            {
                // Repeats the first stage of NextCommunicationDate, including the State bit choice
                // of interval, but always caps at RetryCount − 1 steps and has no one-day cut-off.
                // Example: last contact 10:00, 10-minute interval, RetryCount 2, now 10:25. The
                // estimate reaches only 10:20, still in the past, so this returns true.
                double reportInterval = this.ReportInterval;
                if (this.LastDataMessage != null)
                {
                    if ((LastDataMessage.State & 0x02) == 0x02)
                        reportInterval = this.ActiveStateInterval;
                }
                DateTime sensorPendingComm = _LastCommunicationDate.AddMinutes(reportInterval);
                for (int i = 0; sensorPendingComm < DateTime.UtcNow && i < this.RetryCount - 1; i++)
                    sensorPendingComm = sensorPendingComm.AddMinutes(reportInterval);

                return (sensorPendingComm < DateTime.UtcNow);
            }
        }

        public void AddToCache(int cacheSeconds = 15)
        {
            // Uses the same key as Load, so the object placed here is what Load returns until it
            // expires or Save removes it.
            TimedCache.AddObjectToCach(String.Format("Sensor_{0}", this.SensorID), this, new TimeSpan(0, 0, cacheSeconds));
        }

        public static Sensor Load(long ID)
        {
            // IDs of zero or below return null without any cache or database lookup. A cache hit
            // returns the shared instance unchanged. Callers within the 15-second window share one
            // object, so a change made through one reference is seen by the others.
            if (ID <= 0) return null;
            var cacheName = String.Format("Sensor_{0}", ID);
            var retVal = TimedCache.RetrieveObject<Sensor>(cacheName);
            if (retVal == null)
            {
                retVal = BaseDBObject.Load<Sensor>(ID);
                if (retVal != null)
                {
                    // Events are switched on only after the database load. Edits made through the
                    // setters from then on notify listeners and set dirty flags.
                    retVal.SuppressPropertyChangedEvent = false;
                    TimedCache.AddObjectToCach(cacheName, retVal, new TimeSpan(0, 0, 15));
                }
            }
            return retVal;
        }

        public static List<Sensor> LoadAll()
        {
            // Bypasses the cache and does not switch events on as Load does.
            // EnablePropertyChangedEvent does that step for a whole list.
            return BaseDBObject.LoadAll<Sensor>();
        }

        public static List<Express_Core_Interfaces.IPluginSensor> LoadAllForPlugin()
        {
            // The items are copied into a list of the plugin interface type, because a
            // List<Sensor> cannot be returned as a List<IPluginSensor> directly.
            List<Express_Core_Interfaces.IPluginSensor> returnValue = new List<Express_Core_Interfaces.IPluginSensor>();
            foreach(Sensor s in LoadAll())
            {
                returnValue.Add(s);
            }
            return returnValue;
        }

        public static List<Sensor> LoadAllByApplicationID(long id)
        {
            // Queries the ApplicationID column through the foreign-key loader, without the cache
            // and without switching events on.
            return BaseDBObject.LoadByForeignKey<Sensor>("ApplicationID", id);
        }

        public static List<Sensor> LoadAllBySensorDisplayID(long id)
        {
            return BaseDBObject.LoadByForeignKey<Sensor>("SensorDisplayID", id);
        }

        public override void Save()
        {
            // CheckLimits runs first, so the clamped values and the derived
            // MinimumCommunicationFrequency are what get persisted. With events on, each clamp
            // also sets its dirty flag.
            CheckLimits();


            //Migrate Version Sub 2.0.0.0 from Profile Config2 to Profile Config
            if (new Version(FirmwareVersion) < new Version("2.0.0.0") && WitType.ToInt() != (int)eWitType.LTE)
            {
                // A pending second-group flag is moved into the first group: a set
                // GeneralConfig2Dirty becomes GeneralConfigDirty and is cleared, and
                // ProfileConfig2Dirty is handled the same way. An empty FirmwareVersion reads as
                // the configured default or "1.2", which takes this path.
                if (this.GeneralConfig2Dirty)
                {
                    GeneralConfigDirty = true;
                    GeneralConfig2Dirty = false;
                }
                if (this.ProfileConfig2Dirty)
                {
                    ProfileConfigDirty = true;
                    ProfileConfig2Dirty = false;
                }
            }

            // The cache entry is removed before writing, so the next Load reads a fresh copy from
            // the database.
            TimedCache.RemoveObject(String.Format("Sensor_{0}", this.SensorID));

            // When PrimaryKeyValue is zero or below, nothing is written. An exception object is
            // logged, not thrown, so the caller sees no failure.
            if (this.PrimaryKeyValue > 0)
            {
                base.Save();
            }
            else ExtentionMethods.Log(new Exception("Invalid SensorID"), "Sensor.Save() ");
        }

        /// <summary>
        /// Caches the application number of each sensor for 365 days, and only positive results are
        /// cached. A cached value of zero or below counts as a miss and triggers Load. Any
        /// exception, such as Load returning null for an unknown sensor, is swallowed, and the
        /// retrieved value is returned as it is.
        /// </summary>
        public static long AppBaseID(long sensorID)
        {
            string cacheName = String.Format("AppBaseID_{0}", sensorID);
            var retVal = TimedCache.RetrieveObject<long>(cacheName);
            try
            {
                if (retVal <= 0)
                {
                    retVal = Load(sensorID).Application.ToInt();
                    if (retVal > 0)
                        TimedCache.AddObjectToCach(cacheName, retVal, new TimeSpan(365, 0, 0, 0, 0));
                }
            }
            catch { }
            return retVal;
        }

        #region
        /// <summary>
        /// Declares a database command with one SQL body per DBMS. Its @ parameters are filled from
        /// the DBMethodParam properties of the same names.
        /// </summary>
        [DBMethod("Sensor_ForceInsert")]
        [DBMethodBody(DBMS.SQLserver,
                      @"
    INSERT INTO dbo.[Sensor] (SensorID, BelvadorApplicationID,SensorName,ReportInterval,ActiveStateInterval,MinimumCommunicationFrequency,LastCommunicationDate)
    VALUES (@SensorID,@ApplicationID,@SensorName,@ReportInterval,@ActiveStateInterval,@MinimumCommunicationFrequency,@LastCommunicationDate);
    ")]
        [DBMethodBody(DBMS.MySql, "INSERT INTO Sensor (SensorID,  ApplicationID, SensorName, ReportInterval, ActiveStateInterval, MinimumCommunicationFrequency, LastCommunicationDate) \r\n    \t                                    values (@SensorID,@ApplicationID,'@SensorName',@ReportInterval,@ActiveStateInterval,@MinimumCommunicationFrequency,'@LastCommunicationDate')")]
        internal class ForceInsertSensor : BaseDBMethod
        {
            [DBMethodParam("SensorID", typeof(long))]
            public long SensorID { get; private set; }
            [DBMethodParam("ApplicationID", typeof(long))]
            public long ApplicationID { get; private set; }
            [DBMethodParam("SensorName", typeof(string))]
            public string SensorName { get; private set; }
            [DBMethodParam("ReportInterval", typeof(double))]
            public double ReportInterval { get; private set; }
            [DBMethodParam("ActiveStateInterval", typeof(int))]
            public double ActiveStateInterval { get; private set; }
            [DBMethodParam("MinimumCommunicationFrequency", typeof(int))]
            public int MinimumCommunicationFrequency { get; private set; }
            [DBMethodParam("LastCommunicationDate", typeof(DateTime))]
            public DateTime LastCommunicationDate { get; private set; }

            /// <summary>
            /// The constructor runs the insert immediately and then saves the sensor. The
            /// parameters are copied before Save calls CheckLimits, so the insert uses the
            /// unclamped values and the following Save writes the clamped ones.
            /// </summary>
            public ForceInsertSensor(Sensor sensor)
            {
                SensorID = sensor.SensorID;
                // The number comes from the Application enum converted to long.
                ApplicationID = sensor.Application.ToLong();
                SensorName = sensor.SensorName;
                ReportInterval = sensor.ReportInterval;
                ActiveStateInterval = sensor.ActiveStateInterval;
                MinimumCommunicationFrequency = sensor.MinimumCommunicationFrequency;
                LastCommunicationDate = sensor.LastCommunicationDate;
                Execute();
                sensor.Save();
            }
        }
        #endregion

        /// <summary>
        /// Holds the most recent message loaded for this sensor. It is reused while its
        /// DataMessageGUID matches LastDataMessageGUID.
        /// </summary>
        private DataMessage _LastDataMessage = null;

        public DataMessage LastDataMessage
        {
            get
            {
                try
                {                    
                    // Reloads when nothing is cached or the cached message's GUID differs from
                    // LastDataMessageGUID. If the lookup itself returns null, every read repeats
                    // it.
                    if (_LastDataMessage == null || _LastDataMessageGUID != _LastDataMessage.DataMessageGUID)
                       _LastDataMessage = DataMessage.LoadLastBySensorQuick(SensorID, LastDataMessageGUID, LastCommunicationDate);
                    return _LastDataMessage;
                }
                catch(Exception x) 
                {
                    // Any failure is logged, and a failure to log is ignored. The property then
                    // returns null, so NextCommunicationDate and EstimatedLinkMode fall back to
                    // ReportInterval.
                    try { x.Log(); }
                    catch { }
                    return null; 
                }
            }
            set
            {
                // Clears DataMessage's per-sensor quick cache before storing the new value. With
                // events on and a new GUID, the GUID setter sets this property to null again, so
                // the next read loads the message by its GUID.
                DataMessage.ClearLastBySensorQuick(SensorID);
                _LastDataMessage = value;
                if (value != null)
                    LastDataMessageGUID = value.DataMessageGUID;
            }
        }

        public bool IsInSleepWindow(DateTime dateTime)
        {
            // Equal start and end times mean there is no sleep window. This includes the default
            // all-ones mask, for which both times are zero.
            if (ActiveStartTime == ActiveEndTime) return false;

            // Only the time of day of the argument is used, and it is compared with the window
            // without any time-zone conversion.
            TimeSpan timeOfDay = dateTime.Subtract(dateTime.Date);

            // Both bounds are inclusive. For a window of 08:00 to 17:00, this gives false at 12:00
            // and at 17:00, and true at 17:15.
            if (ActiveStartTime < ActiveEndTime)
                if ((timeOfDay >= ActiveStartTime) && (timeOfDay <= ActiveEndTime)) return false;

            // A window that crosses midnight, such as 22:00 to 06:00, is active at 23:00 and
            // 05:00, and sleeping at 12:00.
            if (ActiveStartTime > ActiveEndTime)
                if ((timeOfDay >= ActiveStartTime) || (timeOfDay <= ActiveEndTime)) return false;

            return true;
        }

        public string[] Tags
        {
            // Empty entries are dropped, so the leading pipe written by AddTag and RemoveTag, and
            // any doubled pipes, produce no empty tags.
            get { return TagString.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public void AddTag(string tag)
        {
            // Appends without checking for duplicates, so adding a tag twice stores it twice. Each
            // call saves at once.
            TagString = TagString + '|' + tag;
            this.Save();
        }

        public void RemoveTag(string tag)
        {
            // Rebuilds the list from the parsed tags and drops every one that matches, ignoring
            // case and surrounding spaces. Removing "Hot " from "|hot|cold" leaves "|cold". The
            // sensor is saved even when nothing matched.
            string[] currentTags = this.Tags;
            TagString = String.Empty;
            foreach (string t in currentTags)
            {
                if (t.ToLower().Trim() != tag.ToLower().Trim())
                {
                    TagString = TagString + '|' + t;
                }
            }
            this.Save();
        }

        public bool HasTag(String tag)
        {
            // Matches the same way as RemoveTag, ignoring case and surrounding spaces.
            foreach (var t in this.Tags)
            {
                if (t.ToLower().Trim() == tag.ToLower().Trim())
                    return true;
            }
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Listener exceptions are logged and do not stop the dirty-flag step. That step runs even
        /// when this method is called directly while events are suppressed. Setting a flag raises
        /// only flag names, and none of them is mapped below, so the call does not recurse further.
        /// Names without an entry, such as SensorName or TransmitPower, only notify.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            try
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception x)
            {
                x.Log();
            }

            // Example: raising ReportInterval sets GeneralConfigDirty, so IsDirty becomes true and
            // CanUpdate false until MarkClean runs.
            if (propertyName == "ReportInterval") GeneralConfigDirty = true;
            if (propertyName == "ActiveStateInterval") GeneralConfigDirty = true;
            if (propertyName == "ChannelMask") GeneralConfigDirty = true;
            if (propertyName == "StandardMessageDelay") GeneralConfigDirty = true;
            if (propertyName == "TransmitIntervalLink") GeneralConfigDirty = true;
            if (propertyName == "TransmitIntervalTest") GeneralConfigDirty = true;
            if (propertyName == "TestTransmitCount") GeneralConfigDirty = true;
            if (propertyName == "MaximumNetworkHops") GeneralConfigDirty = true;
            if (propertyName == "RetryCount") GeneralConfig2Dirty = true;
            if (propertyName == "Recovery") GeneralConfig2Dirty = true;
            if (propertyName == "TimeOfDayActive") GeneralConfig2Dirty = true;
            if (propertyName == "ListenBeforeTalk") GeneralConfig3Dirty = true;
            if (propertyName == "ListenBeforeTalkValue") GeneralConfig3Dirty = true;
            if (propertyName == "LinkAcceptance") GeneralConfig3Dirty = true;
            if (propertyName == "CrystalStartTime") GeneralConfig3Dirty = true;
            if (propertyName == "DMExchangeDelayMultiple") GeneralConfig3Dirty = true;
            if (propertyName == "SHID1") GeneralConfig3Dirty = true;
            if (propertyName == "SHID2") GeneralConfig3Dirty = true;
            if (propertyName == "CryptRequired") GeneralConfig3Dirty = true;
            if (propertyName == "Pingtime") GeneralConfig3Dirty = true;
            if (propertyName == "BSNUrgentDelay") GeneralConfig3Dirty = true;
            if (propertyName == "UrgentRetries") GeneralConfig3Dirty = true;
            if (propertyName == "TimeOffset") GeneralConfig3Dirty = true;
            if (propertyName == "TimeOfDayControl") GeneralConfig3Dirty = true;

            if (propertyName == "MeasurementsPerTransmission") ProfileConfigDirty = true;
            if (propertyName == "TransmitOffset") ProfileConfigDirty = true;
            if (propertyName == "Hysteresis") ProfileConfigDirty = true;
            if (propertyName == "MinimumThreshold") ProfileConfigDirty = true;
            if (propertyName == "MaximumThreshold") ProfileConfigDirty = true;
            if (propertyName == "Calibration1") ProfileConfig2Dirty = true;
            if (propertyName == "Calibration2") ProfileConfig2Dirty = true;
            if (propertyName == "Calibration3") ProfileConfig2Dirty = true;
            if (propertyName == "Calibration4") ProfileConfig2Dirty = true;
            if (propertyName == "EventDetectionType") ProfileConfigDirty = true;
            if (propertyName == "EventDetectionPeriod") ProfileConfigDirty = true;
            if (propertyName == "EventDetectionCount") ProfileConfigDirty = true;
            if (propertyName == "RearmTime") ProfileConfigDirty = true;
            if (propertyName == "BiStable") ProfileConfigDirty = true;
            // DataLog has its own flag, which IsDirty and MarkClean do not touch.
            if (propertyName == "DataLog") DataLogChanged = true;

        }

        public bool DataLogChanged { get; set; }

        public void ForceInsert()
        {
            // Constructing ForceInsertSensor does all the work, inserting and then saving, and the
            // object itself is then discarded.
            new ForceInsertSensor(this);
        }

        public void MarkClean(bool autoSave = false)
        {
            // The five groups and the pending command are cleared through their setters, so with
            // events on each change notifies. Because Save runs CheckLimits, a value clamped there
            // can set a flag again before the write.
            GeneralConfigDirty = false;
            GeneralConfig2Dirty = false;
            GeneralConfig3Dirty = false;
            ProfileConfigDirty = false;
            ProfileConfig2Dirty = false;
            PendingActionControlCommand = false;
            if (autoSave)
            {
                this.Save();
            }
        }

        public static string ToXMLFull(long sensorID)
        {
            // Returns an empty string when Load finds nothing, including for IDs of zero or below.
            var sensor = Load(sensorID);
            if (sensor != null) return sensor.ToXMLFull();
            return "";
        }

        public string ToXMLFull()
        {
            // Writes name = value pairs inside one element, separated by spaces. Each value is
            // formatted with its default ToString and no quoting.
            StringBuilder b = new StringBuilder();
            b.Append("<Sensor ");
            b.AppendFormat("id = {0} ", SensorID);
            b.AppendFormat("applicationID = {0} ", Application.ToInt());
            b.AppendFormat("name = {0} ", SensorName);
            b.AppendFormat("reportInterval = {0} ", ReportInterval);
            b.AppendFormat("activeStateInterval = {0} ", ActiveStateInterval);
            b.AppendFormat("minimumCommunicationFrequency = {0} ", MinimumCommunicationFrequency);
            b.AppendFormat("lastCommunicationDate = {0} ", LastCommunicationDate);
            b.AppendFormat("generalConfigDirty = {0} ", GeneralConfigDirty);
            b.AppendFormat("channelMask = {0} ", ChannelMask);
            b.AppendFormat("standardMessageDelay = {0} ", StandardMessageDelay);
            b.AppendFormat("transmitIntervalLink = {0} ", TransmitIntervalLink);
            b.AppendFormat("transmitIntervalTest = {0} ", TransmitIntervalTest);
            b.AppendFormat("testTransmitCount = {0} ", TestTransmitCount);
            b.AppendFormat("maximumNetworkHops = {0} ", MaximumNetworkHops);
            b.AppendFormat("retryCount = {0} ", RetryCount);
            b.AppendFormat("recovery = {0} ", Recovery);
            b.AppendFormat("timeOfDayActive = {0} ", TimeOfDayActive);
            b.AppendFormat("measurementsPerTransmission = {0} ", MeasurementsPerTransmission);
            b.AppendFormat("hysterisis = {0} ", Hysteresis);
            b.AppendFormat("minimumThreshold = {0} ", MinimumThreshold);
            b.AppendFormat("maximunThreshold = {0} ", MaximumThreshold);
            b.AppendFormat("calibration1 = {0} ", Calibration1);
            b.AppendFormat("calibration2 = {0} ", Calibration2);
            b.AppendFormat("calibration3 = {0} ", Calibration3);
            b.AppendFormat("calibration4 = {0} ", Calibration4);
            b.AppendFormat("eventDetectionType = {0} ", EventDetectionType);
            b.AppendFormat("eventDetectionPeriod = {0} ", EventDetectionPeriod);
            b.AppendFormat("eventDetectionCount = {0} ", EventDetectionCount);
            b.AppendFormat("rearmTime = {0} ", RearmTime);
            b.AppendFormat("biStable = {0} ", BiStable);
            b.AppendFormat("PendingActionControlCommand = {0} ", PendingActionControlCommand);
            b.AppendFormat("isActive = {0} ", IsActive);
            b.AppendFormat("firmwareVersion = {0} ", FirmwareVersion);
            b.AppendFormat("radioBand = {0} ", RadioBand);
            b.AppendFormat("powerSourceID = {0} ", PowerSourceID);
            b.AppendFormat("externalID = {0} ", ExternalID);
            b.AppendFormat("profileConfigDirty = {0} ", ProfileConfigDirty);
            b.Append("/>");
            return b.ToString();
        }


        public static string ToXML(long sensorID)
        {
            Sensor sensor = Load(sensorID);
            if (sensor != null) return sensor.ToXML();
            return "";
        }

        public string ToXML()
        {
            // A shorter form than ToXMLFull. It adds pendingTransaction, the inverse of CanUpdate.
            StringBuilder b = new StringBuilder();
            b.Append("<Sensor ");
            b.AppendFormat("id = {0} ", SensorID);
            b.AppendFormat("externalID = {0} ", ExternalID);
            b.AppendFormat("name = {0} ", SensorName);
            b.AppendFormat("reportInterval = {0} ", ReportInterval);
            b.AppendFormat("activeStateInterval = {0} ", ActiveStateInterval);
            b.AppendFormat("minimumCommunicationFrequency = {0} ", MinimumCommunicationFrequency);
            b.AppendFormat("lastCommunicationDate = {0} ", LastCommunicationDate);
            b.AppendFormat("minimumThreshold = {0} ", MinimumThreshold);
            b.AppendFormat("maximunThreshold = {0} ", MaximumThreshold);
            b.AppendFormat("firmwareVersion = {0} ", FirmwareVersion);
            b.AppendFormat("radioBand = {0} ", RadioBand);
            b.AppendFormat("pendingTransaction = {0} ", !CanUpdate);
            b.Append("/>");
            return b.ToString();
        }

        public TimeSpan ActiveStartTime
        {
            get
            {
                // Scans the first 96 bits, bit 0 first within each byte, and each bit is one
                // 15-minute slot of the day. It returns the first set slot that follows a clear
                // one, the first 0-to-1 edge. Slots 32 to 67 set give 32 × 15 = 480 minutes,
                // 08:00, and slots 0 to 23 plus 88 to 95 give 22:00. Without such an edge it
                // returns zero.
                bool found = false;
                for (int i = 0; i < 12; i++)
                {
                    for (int bitpos = 0; bitpos < 8; bitpos++)
                    {
                        int bitval = (TimeOfDayActive[i] & (1 << bitpos)) >> bitpos;

                        if (bitval == 0)
                            found = true;
                        if (found && bitval == 1)
                        {
                            int val = i * 8 + bitpos;
                            return new TimeSpan(0, val * 15, 0);
                        }
                    }
                }
                return new TimeSpan(0, 0, 0);
            }
        }

        public TimeSpan ActiveEndTime
        {
            get
            {
                // Finds the first 1-to-0 edge instead. Slots 32 to 67 set give slot 68, 17:00, and
                // the overnight mask gives slot 24, 06:00. An all-ones or all-zero mask returns
                // zero, as ActiveStartTime does, so IsInSleepWindow sees no window.
                bool found = false;
                for (int i = 0; i < 12; i++)
                {
                    for (int bitpos = 0; bitpos < 8; bitpos++)
                    {
                        int bitval = (TimeOfDayActive[i] & (1 << bitpos)) >> bitpos;

                        if (bitval == 1)
                            found = true;
                        if (found && bitval == 0)
                        {
                            int val = i * 8 + bitpos;
                            return new TimeSpan(0, val * 15, 0);
                        }
                    }
                }
                return new TimeSpan(0, 0, 0);
            }
        }

        public object AccountID { get; internal set; }

        public void SetTimeOfDayActive(TimeSpan startTime, TimeSpan endTime)
        {
            // Times are first wrapped into the range from 0 up to 24 hours, so -1 hour becomes
            // 23:00 and 25 hours becomes 01:00. Each time is then turned into a slot, byte and
            // bit: 08:00 is slot 32, byte 4 bit 0, and 17:00 is slot 68, byte 8 bit 4. Minutes
            // inside a slot are dropped, so 08:14 also maps to slot 32.
            while (startTime.TotalHours < 0)
                startTime = startTime.Add(new TimeSpan(24, 0, 0));
            while (startTime.TotalHours >= 24)
                startTime = startTime.Subtract(new TimeSpan(24, 0, 0));

            while (endTime.TotalHours < 0)
                endTime = endTime.Add(new TimeSpan(24, 0, 0));
            while (endTime.TotalHours >= 24)
                endTime = endTime.Subtract(new TimeSpan(24, 0, 0));

            int slot = (int)startTime.TotalMinutes / 15;
            int startByte = slot / 8;
            int startBit = slot % 8;

            slot = (int)endTime.TotalMinutes / 15;
            int endByte = slot / 8;
            int endBit = slot % 8;

            // The mask is edited in place through the array the getter returns, so the setter
            // never runs, and this copy is what the change check compares against. Reading
            // TimeOfDayActive here also repairs a null or wrong-length mask first.
            byte[] previousTimeOfDayActive = new byte[12];
            if (GenerationType.ToUpper() == "GEN2")
            {
                previousTimeOfDayActive = new byte[14];
                Array.Copy(TimeOfDayActive, previousTimeOfDayActive, 14);
            }
            else
                Array.Copy(TimeOfDayActive, previousTimeOfDayActive, 12);

            // Equal times mean no window. The mask returns to the all-active default through its
            // setter, and TimeOfDayControl goes to 0.
            if (startTime == endTime)
            {
                this.TimeOfDayActive = DefaultTimeOfDayBytes(GenerationType);
                this.TimeOfDayControl = 0;
                return;
            }
            if (startTime < endTime)
            {
                // A same-day window clears from slot 0 up to the start slot, sets start through
                // end, then clears from the end slot through slot 95. Boundary slots are written
                // twice and the later call wins. For 08:00 to 17:00, slot 32 ends set and slot 68
                // clear, leaving slots 32 to 67 active.
                SetPartialTimeOfDayActive(0, 0, 0, startByte, startBit);
                SetPartialTimeOfDayActive(startByte, startBit, 1, endByte, endBit);
                SetPartialTimeOfDayActive(endByte, endBit, 0, 11, 7);
                if (!SuppressPropertyChangedEvent && !System.Linq.Enumerable.SequenceEqual(previousTimeOfDayActive, TimeOfDayActive)) OnPropertyChanged("TimeOfDayActive");
                this.TimeOfDayControl = 1;
                return;
            }
            else if (endTime < startTime)
            {
                // An overnight window sets up to the end slot, clears from end through start, then
                // sets from start to the last slot. For 22:00 to 06:00 this leaves slots 0 to 23
                // and 88 to 95 active.
                SetPartialTimeOfDayActive(0, 0, 1, endByte, endBit);
                SetPartialTimeOfDayActive(endByte, endBit, 0, startByte, startBit);
                SetPartialTimeOfDayActive(startByte, startBit, 1, 11, 7);
                if (!SuppressPropertyChangedEvent && !System.Linq.Enumerable.SequenceEqual(previousTimeOfDayActive, TimeOfDayActive)) OnPropertyChanged("TimeOfDayActive");
                this.TimeOfDayControl = 1;
            }
        }

        void SetPartialTimeOfDayActive(Int32 fromByte, Int32 fromBit, Int32 value, Int32 toByte, Int32 toBit)
        {
            // Writes value into every bit from (fromByte, fromBit) through (toByte, toBit), with
            // both ends inclusive, on the live mask array. SetTimeOfDayActive addresses at most
            // byte 11, so the two extra Gen2 bytes keep their values.
            for (int i = fromByte; i <= toByte; i++)
            {
                int startbitpos = 0;
                int endbitpos = 7;

                if (i == fromByte) startbitpos = fromBit;
                if (i == toByte) endbitpos = toBit;

                for (int bitpos = endbitpos; bitpos >= startbitpos; bitpos--)
                {
                    if (value == 1)
                        TimeOfDayActive[i] = Convert.ToByte(TimeOfDayActive[i] | (1 << bitpos));
                    else
                        TimeOfDayActive[i] = Convert.ToByte(TimeOfDayActive[i] & ~(1 << bitpos));
                }
            }
        }

        public static void EnablePropertyChangedEvent(List<Sensor> list)
        {
            // Switches events on for every sensor in the list, as Load does for one object. From
            // then on, setter changes notify and set dirty flags.
            foreach (Sensor s in list)
            {
                s.SuppressPropertyChangedEvent = false;
            }
        }

        public void CheckLimits()
        {
            // Clamps through the setters, so with events on each adjustment notifies and marks its
            // dirty group. ReportInterval is held between 0.017 and 720 minutes, and
            // ActiveStateInterval between 0.017 and ReportInterval.
            if (ReportInterval < .017) ReportInterval = 0.017;
            if (ReportInterval > 720) ReportInterval = 720;
            if (ActiveStateInterval < .017) ActiveStateInterval = 0.017;
            if (ActiveStateInterval > ReportInterval) ActiveStateInterval = ReportInterval;

            if (MeasurementsPerTransmission < 1) MeasurementsPerTransmission = 1;
            if (MeasurementsPerTransmission > 250) MeasurementsPerTransmission = 250;

            // Lowers MeasurementsPerTransmission until both intervals divided by it are at least
            // 0.017. With ActiveStateInterval 0.5 and 50 measurements the quotient is 0.01, and
            // the loop stops at 29, since 0.5 / 29 ≈ 0.0172. The loop always ends by 1, because
            // both intervals are already at least 0.017.
            while (ActiveStateInterval / MeasurementsPerTransmission < .017 || ReportInterval / MeasurementsPerTransmission < 0.017)
            {
                MeasurementsPerTransmission--;
            }

            if (MeasurementsPerTransmission < 1) MeasurementsPerTransmission = 1;

            if (RearmTime < 0) RearmTime = 0;
            if (RearmTime > 3600) RearmTime = 3600;

            // Recomputed on every call from the clamped ReportInterval, so an interval of 10 gives
            // 25.
            MinimumCommunicationFrequency = (ReportInterval.ToInt() * 2) + 5;
        }

        public void ReadyToShip()
        {
            // Marks the sensor as sleeping and saves it at once. That save also runs CheckLimits
            // and clears the cache entry.
            IsSleeping = true;
            Save();
        }

        public static int GetSignalStrengthPercent(string generation, int signalstrength)
        {
            // Maps a signal reading to 0 through 100 with a two-part line for each generation, and
            // a reading of exactly 0 returns 0. For GEN2 in any case, a reading above -90 gets 150
            // added, so -70 gives 80 and -40 gives 110, which is clamped to 100. At or below -90
            // the result is (s + 115) × 2.4, so -90 gives 60 and -100 gives 36.
            int returnValue = 0;
            if (signalstrength != 0)
            {
                if (generation.ToUpper() == "GEN2")
                {
                    if (signalstrength > -90)
                    {
                        returnValue = signalstrength + 90 + 60;
                    }
                    else
                    {
                        returnValue = ((signalstrength + 115) * 2.4).ToInt();
                    }
                }
                else
                {
                    // For any other generation, above -80 the result is (s + 80) × 4 / 3 + 60 in
                    // integer arithmetic, so -70 gives 40 / 3 = 13, plus 60, which is 73. At or
                    // below -80 the result is (s + 100) × 3, so -90 gives 30 and -110 gives -30,
                    // which is clamped to 0.
                    if (signalstrength > -80)
                    {
                        returnValue = (((signalstrength + 80) * 4) / 3) + 60;
                    }
                    else
                    {
                        returnValue = (signalstrength + 100) * 3;
                    }
                }
            }

            if (returnValue > 100)
            {
                returnValue = 100;
            }
            else if (returnValue < 0)
            {
                returnValue = 0;
            }

            return returnValue;
        }
    }
}
