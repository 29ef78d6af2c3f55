/*
 * Wraps a device object from the Monnit.Mine library in a database-mapped entity, so that one
 * gateway row's columns are read and written through properties. Some properties forward into
 * MineGateway and others keep their value in local fields. Most setters compare the old and new
 * value and call OnPropertyChanged, which raises PropertyChanged and, for a fixed set of property
 * names, sets IsDirty or SensorhoodConfigDirty. Suppression of those events starts switched on, so
 * values assigned while an object is being built raise nothing; the static Load, LoadAll and
 * LoadbySensorID methods switch it off before returning. Static helpers build byte commands, and
 * two nested database methods insert a minimal row and fetch gateways by sensor.
 */
using NCalc.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using BaseApplication;
using RedefineImpossible;
using Monnit.Mine;
using Newtonsoft.Json;

namespace Express_Core.Models
{
    /// <summary>
    /// DBProp attributes sit on the properties rather than on the backing fields, so any
    /// defaulting, clamping or null handling in a getter or setter is part of what each mapped
    /// column holds. Change tracking goes through INotifyPropertyChanged plus the IsDirty flag set
    /// in OnPropertyChanged.
    /// </summary>
    [DBClass("Gateway")]
    public class Gateway : BaseDBObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Device-side state that many properties forward to instead of keeping their own field. It
        /// is public and replaceable (Create swaps it), so forwarding properties always show
        /// whichever instance is currently assigned. If it were ever null, every forwarding getter
        /// and setter would throw.
        /// </summary>
        public Monnit.Mine.Gateway MineGateway;

        /// <summary>
        /// Creates a placeholder device object with ID 0, a fixed gateway type, fixed addresses and
        /// port 3000 before any property is assigned. Without it, the forwarding properties would
        /// have no object to read from or write to. Create replaces the whole object later, so
        /// these defaults only matter for gateways that never go through Create.
        /// </summary>
        public Gateway()
        {
            MineGateway = new Monnit.Mine.Gateway(0, eGatewayType.Gateway3510, "0.0.0.0", "0.0.0.0", "staging.gateway-host.example", 3000);
        }

        /// <summary>
        /// Loads the stored row for the device's ID, with change events already enabled by Load,
        /// and then swaps in the given device object. Afterwards, properties that forward to
        /// MineGateway read from mineGateway, while local-field properties such as Name or
        /// ChannelMask keep the stored values. A row must exist for the ID, because the result of
        /// Load is used without a null check. The swap itself raises no event and does not touch
        /// IsDirty.
        /// </summary>
        public static Gateway Create(Monnit.Mine.Gateway mineGateway)
        {
            Gateway gateway = Gateway.Load(mineGateway.GatewayID);
            gateway.MineGateway = mineGateway;
            return gateway;
        }
        /// <summary>
        /// The primary key has no field of its own: it lives in MineGateway.GatewayID as an
        /// unsigned value and is converted with ToUInt on write and ToLong on read. Replacing
        /// MineGateway therefore also changes which ID this object reports.
        /// </summary>
        [DBProp("GatewayID", IsPrimaryKey = true)]
        public long GatewayID
        {
            get { return MineGateway.GatewayID.ToLong(); }
            set { MineGateway.GatewayID = value.ToUInt(); }
        }

        /// <summary>
        /// Local field that starts at long.MinValue. It is separate from GatewayType below, which
        /// carries a DBProp for the same column name but stores its value in MineGateway. Assigning
        /// here changes neither MineGateway.GatewayType nor raises any event.
        /// </summary>
        private long _GatewayTypeID = long.MinValue;
        [DBProp("GatewayTypeID")]
        public long GatewayTypeID
        {
            get { return _GatewayTypeID; }
            set { _GatewayTypeID = value; }
        }

        /// <summary>
        /// Set at construction to the current UTC time, so an object that is never given a stored
        /// value keeps the moment it was created.
        /// </summary>
        private DateTime _CreateDate = DateTime.UtcNow;
        [DBProp("CreateDate")]
        public DateTime CreateDate
        {
            get { return _CreateDate; }
            set { _CreateDate = value; }
        }

        /// <summary>
        /// Null is stored as an empty string, so reads never return null, in line with AllowNull =
        /// false. An event fires only when the text actually differs; for example, setting null
        /// over an empty name raises nothing.
        /// </summary>
        private string _Name = string.Empty;
        [DBProp("Name", AllowNull = false, MaxLength = 255)]
        public string Name
        {
            get { return _Name; }
            set
            {
                string oldValue = Name;
                if (value == null)
                    _Name = string.Empty;
                else
                    _Name = value;

                if (oldValue != Name)
                    OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The old and new types are compared as integers. The change is reported under the name
        /// "GatewayTypeID", not "GatewayType", which is not among the names OnPropertyChanged maps
        /// to IsDirty.
        /// </summary>
        [DBForeignKey("GatewayType", "GatewayTypeID")]
        [DBProp("GatewayTypeID")]
        public eGatewayType GatewayType
        {
            get { return MineGateway.GatewayType; }
            set
            {
                long oldValue = GatewayType.ToInt();
                MineGateway.GatewayType = value;

                if (oldValue != GatewayType.ToInt())
                    OnPropertyChanged("GatewayTypeID");
            }
        }

        /// <summary>
        /// Plain setter: null is stored as is, and no change event is raised, so edits here never
        /// mark the gateway dirty.
        /// </summary>
        private string _Housing = string.Empty;
        [DBProp("Housing", MaxLength = 255, AllowNull = true)]
        public string Housing
        {
            get { return _Housing; }
            set
            {
                _Housing = value;
            }
        }

        /// <summary>
        /// Null becomes an empty string. The setter raises "RadioBand", which OnPropertyChanged
        /// does not map to IsDirty, so listeners hear of the change but the dirty flag stays as it
        /// was.
        /// </summary>
        private string _RadioBand = string.Empty;
        [DBProp("RadioBand", AllowNull = true, MaxLength = 255)]
        public string RadioBand
        {
            get { return _RadioBand; }
            set
            {
                string oldValue = RadioBand;
                if (value == null)
                    _RadioBand = string.Empty;
                else
                    _RadioBand = value;

                if (oldValue != RadioBand)
                    OnPropertyChanged("RadioBand");
            }
        }

        /// <summary>
        /// Forwards to MineGateway.RadioFirmwareVersion. The getter fills an empty value on demand,
        /// so reading the property can change the device object.
        /// </summary>
        [DBProp("APNFirmwareVersion", AllowNull = true, MaxLength = 255)]
        public string APNFirmwareVersion
        {
            get
            {
                // When nothing is stored, the value comes from the "DefaultFirmwareVersion"
                // configuration entry. If that lookup throws, a fixed fallback version is used, so
                // the getter never returns empty after this block.
                if (string.IsNullOrEmpty(MineGateway.RadioFirmwareVersion))
                {
                    try
                    {
                        MineGateway.RadioFirmwareVersion = ConfigData.FindValue("DefaultFirmwareVersion");
                    }
                    catch
                    {
                        MineGateway.RadioFirmwareVersion = "2.0.0.0";
                    }
                }
                return MineGateway.RadioFirmwareVersion;
            }

            set
            {
                // oldValue is the raw stored string, read before the getter's defaulting runs,
                // while the comparison below goes through the getter. Example: with nothing
                // stored, assigning null stores an empty string, the getter then fills in the
                // configured default, and that differs from the empty oldValue, so an event is
                // raised.
                string oldValue = MineGateway.RadioFirmwareVersion;
                if (value == null)
                    MineGateway.RadioFirmwareVersion = string.Empty;
                else
                    MineGateway.RadioFirmwareVersion = value;

                if (oldValue != APNFirmwareVersion)
                    OnPropertyChanged("APNFirmwareVersion");
            }
        }

        /// <summary>
        /// Null becomes an empty string. Unlike APNFirmwareVersion, no default is filled in on
        /// read, so an empty value stays empty.
        /// </summary>
        [DBProp("GatewayFirmwareVersion", AllowNull = true, MaxLength = 255)]
        public string GatewayFirmwareVersion
        {
            get { return MineGateway.GatewayFirmwareVersion; }
            set
            {
                string oldValue = MineGateway.GatewayFirmwareVersion;
                if (value == null)
                    MineGateway.GatewayFirmwareVersion = string.Empty;
                else
                    MineGateway.GatewayFirmwareVersion = value;

                if (oldValue != GatewayFirmwareVersion)
                    OnPropertyChanged("GatewayFirmwareVersion");
            }
        }

        /// <summary>
        /// Forwards to MineGateway.ReportInterval, which is treated as a count of minutes by
        /// NextCommunicationDate. OnPropertyChanged maps a change here to IsDirty.
        /// </summary>
        [DBProp("ReportInterval")]
        public double ReportInterval
        {
            get { return MineGateway.ReportInterval; }
            set
            {
                // The test looks at the value already held, not the incoming one. While the stored
                // interval is still double.MinValue, the first assignment is silent, so filling it
                // in for the first time neither raises an event nor marks the gateway dirty; later
                // changes do both.
                if (MineGateway.ReportInterval != double.MinValue)
                {
                    double oldValue = ReportInterval;
                    MineGateway.ReportInterval = value;

                    if (oldValue != ReportInterval)
                        OnPropertyChanged("ReportInterval");
                }
                else
                {
                    MineGateway.ReportInterval = value;
                }
            }
        }

        private double _PollInterval = double.MinValue;
        [DBProp("PollInterval")]
        public double PollInterval
        {
            get
            {
                // Only stored values from 0 to 720 (12 * 60) are reported; anything outside that
                // range reads as 0. For example, a stored 800 reads as 0 and a stored 30 reads as
                // 30.
                if (MineGateway.PollInterval >= 0 && MineGateway.PollInterval <= 12 * 60)
                    return MineGateway.PollInterval;
                return 0;
            }
            set
            {
                // oldValue comes from the clamped getter. With 800 stored, the read gives 0;
                // assigning 0 then compares 0 with 0 and raises nothing, even though the stored
                // value changed. Assigning 900 over 800 is likewise silent.
                double oldValue = PollInterval;
                MineGateway.PollInterval = value;

                // Negative input is raised to 0 after being stored, while values above 720 are
                // kept as given and only hidden by the getter.
                if (MineGateway.PollInterval < 0)
                    MineGateway.PollInterval = 0;

                if (oldValue != PollInterval)
                    OnPropertyChanged("PollInterval");
            }
        }

        /// <summary>
        /// Forwards to the device object with null stored as an empty string. A real change marks
        /// the gateway dirty through OnPropertyChanged.
        /// </summary>
        [DBProp("ServerHostAddress", AllowNull = true, MaxLength = 255)]
        public string ServerHostAddress
        {
            get { return MineGateway.ServerHostAddress; }
            set
            {
                string oldValue = ServerHostAddress;
                if (value == null)
                    MineGateway.ServerHostAddress = string.Empty;
                else
                    MineGateway.ServerHostAddress = value;

                if (oldValue != ServerHostAddress)
                    OnPropertyChanged("ServerHostAddress");
            }
        }

        /// <summary>
        /// Forwards to MineGateway.Port. A change marks the gateway dirty.
        /// </summary>
        [DBProp("Port")]
        public int Port
        {
            get { return MineGateway.Port; }
            set
            {
                int oldValue = Port;
                MineGateway.Port = value;

                if (oldValue != Port)
                    OnPropertyChanged("Port");
            }
        }

        /// <summary>
        /// Held locally rather than on MineGateway and starts with the low 32 bits all set. It is
        /// stored as a long, so values wider than 32 bits are accepted unchanged. A change marks
        /// the gateway dirty.
        /// </summary>
        private long _ChannelMask = 0xFFFFFFFF;
        [DBProp("ChannelMask")]
        public long ChannelMask
        {
            get { return _ChannelMask; }
            set
            {
                long oldValue = ChannelMask;
                _ChannelMask = value;

                if (oldValue != ChannelMask)
                    OnPropertyChanged("ChannelMask");
            }
        }

        /// <summary>
        /// The network settings from here through SecondaryDNS share one pattern: forward to
        /// MineGateway, store null as an empty string, and raise an event only on a real change.
        /// Each of their names sets IsDirty in OnPropertyChanged.
        /// </summary>
        [DBProp("GatewayIP", AllowNull = true, MaxLength = 255)]
        public string GatewayIP
        {
            get { return MineGateway.GatewayIP; }
            set
            {
                string oldValue = GatewayIP;
                if (value == null)
                    MineGateway.GatewayIP = string.Empty;
                else
                    MineGateway.GatewayIP = value;

                if (oldValue != GatewayIP)
                    OnPropertyChanged("GatewayIP");
            }
        }

        [DBProp("GatewaySubnet", AllowNull = true, MaxLength = 255)]
        public string GatewaySubnet
        {
            get { return MineGateway.GatewaySubnet; }
            set
            {
                string oldValue = GatewaySubnet;
                if (value == null)
                    MineGateway.GatewaySubnet = string.Empty;
                else
                    MineGateway.GatewaySubnet = value;

                if (oldValue != GatewaySubnet)
                    OnPropertyChanged("GatewaySubnet");
            }
        }

        private string _DefaultRouterIP = string.Empty;
        [DBProp("DefaultRouterIP", AllowNull = true, MaxLength = 255)]
        public string DefaultRouterIP
        {
            get { return MineGateway.DefaultRouterIP; }
            set
            {
                string oldValue = DefaultRouterIP;
                if (value == null)
                    MineGateway.DefaultRouterIP = string.Empty;
                else
                    MineGateway.DefaultRouterIP = value;

                if (oldValue != DefaultRouterIP)
                    OnPropertyChanged("DefaultRouterIP");
            }
        }

        [DBProp("GatewayDNS", AllowNull = true, MaxLength = 255)]
        public string GatewayDNS
        {
            get { return MineGateway.GatewayDNS; }
            set
            {
                string oldValue = GatewayDNS;
                if (value == null)
                    MineGateway.GatewayDNS = string.Empty;
                else
                    MineGateway.GatewayDNS = value;

                if (oldValue != GatewayDNS)
                    OnPropertyChanged("GatewayDNS");
            }
        }

        [DBProp("SecondaryDNS", MaxLength = 64)]
        public string SecondaryDNS
        {
            get { return MineGateway.SecondaryDNS; }
            set
            {
                string oldValue = SecondaryDNS;
                if (value == null)
                    MineGateway.SecondaryDNS = string.Empty;
                else
                    MineGateway.SecondaryDNS = value;

                if (oldValue != SecondaryDNS)
                    OnPropertyChanged("SecondaryDNS");
            }
        }

        /// <summary>
        /// Negative values are ignored without any event, and accepted values are converted to a
        /// 16-bit unsigned number on MineGateway. No change event is raised either way, so this
        /// setting alone never marks the gateway dirty.
        /// </summary>
        [DBProp("AutoConfigTime")]
        public int AutoConfigTime
        {
            get { return MineGateway.AutoConfigTime; }
            set
            {
                if (value >= 0)
                {
                    MineGateway.AutoConfigTime = value.ToUInt16();
                }
            }
        }

        /// <summary>
        /// The dirty flag lives on MineGateway, so replacing that object in Create also replaces
        /// the flag. Setting it raises "IsDirty", a name OnPropertyChanged does not map back to
        /// IsDirty, which keeps the call from recursing.
        /// </summary>
        [DBProp("IsDirty")]
        public bool IsDirty
        {
            get { return MineGateway.IsDirty; }
            set
            {
                bool oldValue = IsDirty;

                MineGateway.IsDirty = value;

                if (oldValue != IsDirty)
                    OnPropertyChanged("IsDirty");
            }
        }

        /// <summary>
        /// Forwards to the device object and raises an event on change, but the name is not mapped
        /// to IsDirty. ClearResetNetworkRequest resets it and saves straight away.
        /// </summary>
        [DBProp("SendResetNetworkRequest")]
        public bool SendResetNetworkRequest
        {
            get { return MineGateway.SendResetNetworkRequest; }
            set
            {
                bool oldValue = SendResetNetworkRequest;
                MineGateway.SendResetNetworkRequest = value;

                if (oldValue != SendResetNetworkRequest)
                    OnPropertyChanged("SendResetNetworkRequest");
            }
        }

        /// <summary>
        /// Both ObserveAware and NetworkListInterval forward to MineGateway, and a change in either
        /// marks the gateway dirty.
        /// </summary>
        [DBProp("ObserveAware")]
        public bool ObserveAware
        {
            get { return MineGateway.ObserveAware; }
            set
            {
                var oldValue = ObserveAware;
                MineGateway.ObserveAware = value;

                if (oldValue != ObserveAware)
                    OnPropertyChanged("ObserveAware");
            }
        }

        [DBProp("NetworkListInterval")]
        public double NetworkListInterval
        {
            get { return MineGateway.NetworkListInterval; }
            set
            {
                double oldValue = NetworkListInterval;

                MineGateway.NetworkListInterval = value;

                if (oldValue != NetworkListInterval)
                    OnPropertyChanged("NetworkListInterval");
            }
        }

        /// <summary>
        /// Local flag with a change event that does not affect IsDirty.
        /// </summary>
        private bool _ForceToBootloader;
        [DBProp("ForceToBootloader")]
        public bool ForceToBootloader
        {
            get { return _ForceToBootloader; }
            set
            {
                bool oldValue = ForceToBootloader;
                _ForceToBootloader = value;

                if (oldValue != ForceToBootloader)
                    OnPropertyChanged("ForceToBootloader");
            }
        }

        private bool _SendSensorInterpretor;
        [DBProp("SendSensorInterpretor")]
        public bool SendSensorInterpretor
        {
            get { return _SendSensorInterpretor; }
            set
            {
                bool oldValue = SendSensorInterpretor;
                _SendSensorInterpretor = value;

                if (oldValue != SendSensorInterpretor)
                    OnPropertyChanged("SendSensorInterpretor");
            }
        }

        /// <summary>
        /// Unlike most strings here, null is stored as given rather than turned into an empty
        /// string, so readers may see null.
        /// </summary>
        private string _SensorInterpretorVersion = string.Empty;
        [DBProp("SensorInterpretorVersion", MaxLength = 64)]
        public string SensorInterpretorVersion
        {
            get { return _SensorInterpretorVersion; }
            set
            {
                string oldValue = SensorInterpretorVersion;
                _SensorInterpretorVersion = value;

                if (oldValue != SensorInterpretorVersion)
                    OnPropertyChanged("SensorInterpretorVersion");
            }
        }

        /// <summary>
        /// Plain flag setter with no change event.
        /// </summary>
        private bool _RetreiveNetworkInfo;
        [DBProp("RetreiveNetworkInfo")]
        public bool RetreiveNetworkInfo
        {
            get { return _RetreiveNetworkInfo; }
            set
            {
                _RetreiveNetworkInfo = value;
            }
        }

        /// <summary>
        /// Held locally rather than on MineGateway; null becomes an empty string. A change marks
        /// the gateway dirty.
        /// </summary>
        private string _CellAPNName = string.Empty;
        [DBProp("CellAPNName", MaxLength = 64)]
        public string CellAPNName
        {
            get { return _CellAPNName; }
            set
            {
                string oldValue = CellAPNName;
                if (value == null)
                    _CellAPNName = string.Empty;
                else
                    _CellAPNName = value;

                if (oldValue != CellAPNName)
                    OnPropertyChanged("CellAPNName");
            }
        }

        /// <summary>
        /// Username and Password forward to MineGateway, store null as an empty string, and mark
        /// the gateway dirty when they change.
        /// </summary>
        [DBProp("Username", MaxLength = 64)]
        public string Username
        {
            get { return MineGateway.Username; }
            set
            {
                string oldValue = Username;
                if (value == null)
                    MineGateway.Username = string.Empty;
                else
                    MineGateway.Username = value;

                if (oldValue != Username)
                    OnPropertyChanged("Username");
            }
        }

        [DBProp("Password", MaxLength = 64)]
        public string Password
        {
            get { return MineGateway.Password; }
            set
            {
                string oldValue = Password;
                if (value == null)
                    MineGateway.Password = string.Empty;
                else
                    MineGateway.Password = value;

                if (oldValue != Password)
                    OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// Starts at DateTime.MinValue, which NextCommunicationDate treats as no communication
        /// recorded yet.
        /// </summary>
        private DateTime _LastCommunicationDate = DateTime.MinValue;
        [DBProp("LastCommunicationDate")]
        public DateTime LastCommunicationDate
        {
            get { return _LastCommunicationDate; }
            set
            {
                DateTime oldValue = LastCommunicationDate;
                _LastCommunicationDate = value;

                if (oldValue != LastCommunicationDate)
                    OnPropertyChanged("LastCommunicationDate");
            }
        }

        /// <summary>
        /// Computed and not mapped. It steps forward from the last communication in ReportInterval
        /// minutes until it reaches the present, and returns DateTime.MinValue when no estimate can
        /// be made.
        /// </summary>
        public DateTime NextCommunicationDate
        {
            get
            {
                // Three guards apply. The last contact must lie less than five minutes ahead of
                // now, must actually be set, and ReportInterval must be positive; without the last
                // guard, the loop below would never advance.
                if (LastCommunicationDate < DateTime.UtcNow.AddMinutes(5) && LastCommunicationDate > DateTime.MinValue && ReportInterval > 0)
                {
                    var nextDate = LastCommunicationDate.AddMinutes(ReportInterval);
                    // The loop runs once for each missed interval. Example: last contact 10:00,
                    // interval 15, now 10:40 gives 10:15, 10:30, then 10:45, which is returned.
                    while (nextDate < DateTime.UtcNow)
                    {
                        nextDate = nextDate.AddMinutes(ReportInterval);
                    }
                    return nextDate;
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Separator characters are removed on write, so different spellings of one address end up
        /// identical.
        /// </summary>
        private string _MacAddress = string.Empty;
        [DBProp("MacAddress", AllowNull = true, MaxLength = 255)]
        public string MacAddress
        {
            get { return _MacAddress; }
            set
            {
                // Null is stored as an empty string and returns early, before the Replace calls,
                // which would throw on null.
                if (value == null)
                {
                    _MacAddress = string.Empty;
                    return;
                }

                // Example: "AA:BB-CC_DD" is stored as "AABBCCDD". Letter case is left as given.
                _MacAddress = value.Replace(":", "").Replace("-", "").Replace("_", "");
            }
        }

        /// <summary>
        /// Foreign key to the Sensor table; LoadBySensorID queries by this column. It starts at
        /// long.MinValue, and the setter raises no event.
        /// </summary>
        private long _SensorID = long.MinValue;
        [DBForeignKey("Sensor", "SensorID")]
        [DBProp("SensorID", AllowNull = true)]
        public long SensorID
        {
            get { return _SensorID; }
            set
            {
                _SensorID = value;
            }
        }

        /// <summary>
        /// Raw power reading that Battery decodes. It starts at int.MinValue, which fails Battery's
        /// greater-than-5 test, so an unset reading yields Battery's fallback value.
        /// </summary>
        private int _CurrentPower = int.MinValue;
        [DBProp("CurrentPower")]
        public int CurrentPower
        {
            get { return _CurrentPower; }
            set
            {
                _CurrentPower = value;
            }
        }

        /// <summary>
        /// Local value starting at double.MinValue. A change marks the gateway dirty.
        /// </summary>
        private double _ErrorHeartbeat = Double.MinValue;
        [DBProp("ErrorHeartbeat")]
        public double ErrorHeartbeat
        {
            get { return _ErrorHeartbeat; }
            set
            {
                var oldValue = ErrorHeartbeat;
                _ErrorHeartbeat = value;

                if (oldValue != ErrorHeartbeat)
                    OnPropertyChanged("ErrorHeartbeat");
            }
        }

        /// <summary>
        /// WiFiNetworkCount and TransmitPower are plain setters starting at int.MinValue and raise
        /// no events.
        /// </summary>
        private int _WiFiNetworkCount = int.MinValue;
        [DBProp("WiFiNetworkCount")]
        public int WiFiNetworkCount
        {
            get { return _WiFiNetworkCount; }
            set
            {
                _WiFiNetworkCount = value;
            }
        }

        private int _TransmitPower = int.MinValue;
        [DBProp("TransmitPower")]
        public int TransmitPower
        {
            get { return _TransmitPower; }
            set
            {
                _TransmitPower = value;
            }
        }

        /// <summary>
        /// Starts at int.MinValue. A change raises an event and marks the gateway dirty.
        /// </summary>
        private int _LedActiveTime = int.MinValue;
        [DBProp("LedActiveTime")]
        public int LedActiveTime
        {
            get { return _LedActiveTime; }
            set
            {
                var oldValue = LedActiveTime;
                _LedActiveTime = value;

                if (oldValue != LedActiveTime)
                    OnPropertyChanged("LedActiveTime");
            }
        }

        /// <summary>
        /// The LastKnown values below are plain setters starting at int.MinValue; updating them
        /// never marks the gateway dirty.
        /// </summary>
        private int _LastKnownChannel = int.MinValue;
        [DBProp("LastKnownChannel")]
        public int LastKnownChannel
        {
            get { return _LastKnownChannel; }
            set
            {
                _LastKnownChannel = value;
            }
        }

        private int _LastKnownNetworkID = int.MinValue;
        [DBProp("LastKnownNetworkID")]
        public int LastKnownNetworkID
        {
            get { return _LastKnownNetworkID; }
            set
            {
                _LastKnownNetworkID = value;
            }
        }

        private int _LastKnownDeviceCount = int.MinValue;
        [DBProp("LastKnownDeviceCount")]
        public int LastKnownDeviceCount
        {
            get { return _LastKnownDeviceCount; }
            set
            {
                _LastKnownDeviceCount = value;
            }
        }

        /// <summary>
        /// Plain setter; null is stored as given.
        /// </summary>
        private string _LastInboundIPAddress = string.Empty;
        [DBProp("LastInboundIPAddress", MaxLength = 255, AllowNull = true)]
        public string LastInboundIPAddress
        {
            get { return _LastInboundIPAddress; }
            set
            {
                _LastInboundIPAddress = value;
            }
        }

        /// <summary>
        /// Starts at 0 rather than int.MinValue like the neighboring counters, and raises no event.
        /// </summary>
        private int _CurrentSignalStrength;
        [DBProp("CurrentSignalStrength")]
        public int CurrentSignalStrength
        {
            get { return _CurrentSignalStrength; }
            set
            {
                _CurrentSignalStrength = value;
            }
        }

        /// <summary>
        /// The LoadBySensorID query skips rows where this flag is set, treating a null column as
        /// not deleted.
        /// </summary>
        private bool _IsDeleted = false;
        [DBProp("IsDeleted")]
        public bool IsDeleted
        {
            get { return _IsDeleted; }
            set
            {
                _IsDeleted = value;
            }
        }

        /// <summary>
        /// IgnoreData, LastSequence, CellNetworkType and MobileIPAvaliable are plain setters with
        /// no events. LastSequence's column also declares a default of 0, matching the field's
        /// initial value.
        /// </summary>
        private bool _IgnoreData = false;
        [DBProp("IgnoreData")]
        public bool IgnoreData
        {
            get { return _IgnoreData; }
            set
            {
                _IgnoreData = value;
            }
        }

        private int _LastSequence = 0;
        [DBProp("LastSequence", DefaultValue = 0)]
        public int LastSequence
        {
            get { return _LastSequence; }
            set
            {
                _LastSequence = value;
            }
        }

        private int _CellNetworkType = 0;
        [DBProp("CellNetworkType")]
        public int CellNetworkType
        {
            get { return _CellNetworkType; }
            set
            {
                _CellNetworkType = value;
            }
        }

        private bool _MobileIPAvaliable = false;
        [DBProp("MobileIPAvaliable")]
        public bool MobileIPAvaliable
        {
            get { return _MobileIPAvaliable; }
            set
            {
                _MobileIPAvaliable = value;
            }
        }

        /// <summary>
        /// Forwards to MineGateway.EncryptionKey. A null key is replaced on read by a one-byte
        /// array stored on the device object, so callers never get null, though the array may be
        /// far shorter than the 16-byte column allows.
        /// </summary>
        [DBProp("CurrentEncryptionKey", AllowNull = true, MaxLength = 16)]
        public byte[] CurrentEncryptionKey
        {
            get
            {
                if (MineGateway.EncryptionKey == null)
                    MineGateway.EncryptionKey = new byte[1];
                return MineGateway.EncryptionKey;
            }
            // The array is assigned as given, with no length check and no change event.
            set
            {
                MineGateway.EncryptionKey = value;
            }
        }

        /// <summary>
        /// Same pattern as CurrentEncryptionKey: a null IV becomes a one-byte array on first read,
        /// and the setter stores whatever array is passed.
        /// </summary>
        [DBProp("CurrentEncryptionIVCounter", AllowNull = true, MaxLength = 16)]
        public byte[] CurrentEncryptionIVCounter
        {
            get
            {
                if (MineGateway.EncryptionIV == null)
                    MineGateway.EncryptionIV = new byte[1];
                return MineGateway.EncryptionIV;
            }
            set
            {
                MineGateway.EncryptionIV = value;
            }
        }


        /// <summary>
        /// Null becomes an empty string. The event is raised only on a real change while
        /// suppression is off, and the name is not mapped to IsDirty.
        /// </summary>
        private string _ExternalID = string.Empty;
        [DBProp("ExternalID", AllowNull = true, MaxLength = 255)]
        public string ExternalID
        {
            get { return _ExternalID; }
            set
            {
                var oldValue = ExternalID;
                if (value == null)
                    _ExternalID = string.Empty;
                else
                    _ExternalID = value;

                if (oldValue != ExternalID && !SuppressPropertyChangedEvent)
                    OnPropertyChanged("ExternalID");
            }
        }

        /// <summary>
        /// Forwards to MineGateway and clamps the stored value to the range 1 to 65535 after
        /// assigning it. For example, 0 becomes 1 and 70000 becomes 65535.
        /// </summary>
        [DBProp("SingleQueueExpiration")]
        public double SingleQueueExpiration
        {
            get
            {
                return MineGateway.SingleQueueExpiration;
            }
            set
            {
                // oldValue is taken before assignment and clamping, so setting 0 when 1 is already
                // stored compares 1 with 1 and raises nothing.
                var oldValue = MineGateway.SingleQueueExpiration;
                MineGateway.SingleQueueExpiration = value;
                if (MineGateway.SingleQueueExpiration < 1)
                    MineGateway.SingleQueueExpiration = 1;
                if (MineGateway.SingleQueueExpiration > 65535)
                    MineGateway.SingleQueueExpiration = 65535;
                if (oldValue != SingleQueueExpiration)
                    OnPropertyChanged("SingleQueueExpiration");
            }
        }

        /// <summary>
        /// Starts as true, unlike the other interface flags. A change marks the gateway dirty.
        /// </summary>
        private bool _ServerInterfaceActive = true;
        [DBProp("ServerInterfaceActive")]
        public bool ServerInterfaceActive
        {
            get { return _ServerInterfaceActive; }
            set
            {
                var oldValue = ServerInterfaceActive;
                _ServerInterfaceActive = value;

                if (oldValue != ServerInterfaceActive)
                    OnPropertyChanged("ServerInterfaceActive");
            }
        }

        private bool _RealTimeInterfaceActive;
        [DBProp("RealTimeInterfaceActive")]
        public bool RealTimeInterfaceActive
        {
            get { return _RealTimeInterfaceActive; }
            set
            {
                var oldValue = RealTimeInterfaceActive;
                _RealTimeInterfaceActive = value;

                if (oldValue != RealTimeInterfaceActive)
                    OnPropertyChanged("RealTimeInterfaceActive");
            }
        }


        /// <summary>
        /// RealTimeInterfaceTimeout and RealTimeInterfacePort start at MinValue sentinels; both,
        /// like ModbusInterfaceActive and its timeout and port, mark the gateway dirty when they
        /// change.
        /// </summary>
        private double _RealTimeInterfaceTimeout = double.MinValue;
        [DBProp("RealTimeInterfaceTimeout")]
        public double RealTimeInterfaceTimeout
        {
            get { return _RealTimeInterfaceTimeout; }
            set
            {
                var oldValue = RealTimeInterfaceTimeout;
                _RealTimeInterfaceTimeout = value;

                if (oldValue != RealTimeInterfaceTimeout)
                    OnPropertyChanged("RealTimeInterfaceTimeout");
            }
        }

        private int _RealTimeInterfacePort = int.MinValue;
        [DBProp("RealTimeInterfacePort")]
        public int RealTimeInterfacePort
        {
            get { return _RealTimeInterfacePort; }
            set
            {
                var oldValue = RealTimeInterfacePort;
                _RealTimeInterfacePort = value;

                if (oldValue != RealTimeInterfacePort)
                    OnPropertyChanged("RealTimeInterfacePort");
            }
        }

        private bool _ModbusInterfaceActive = false;
        [DBProp("ModbusInterfaceActive")]
        public bool ModbusInterfaceActive
        {
            get { return _ModbusInterfaceActive; }
            set
            {
                var oldValue = ModbusInterfaceActive;
                _ModbusInterfaceActive = value;

                if (oldValue != ModbusInterfaceActive)
                    OnPropertyChanged("ModbusInterfaceActive");
            }
        }

        private double _ModbusInterfaceTimeout = double.MinValue;
        [DBProp("ModbusInterfaceTimeout")]
        public double ModbusInterfaceTimeout
        {
            get { return _ModbusInterfaceTimeout; }
            set
            {
                var oldValue = ModbusInterfaceTimeout;
                _ModbusInterfaceTimeout = value;

                if (oldValue != ModbusInterfaceTimeout)
                    OnPropertyChanged("ModbusInterfaceTimeout");
            }
        }

        private int _ModbusInterfacePort = int.MinValue;
        [DBProp("ModbusInterfacePort")]
        public int ModbusInterfacePort
        {
            get { return _ModbusInterfacePort; }
            set
            {
                var oldValue = ModbusInterfacePort;
                _ModbusInterfacePort = value;

                if (oldValue != ModbusInterfacePort)
                    OnPropertyChanged("ModbusInterfacePort");
            }
        }

        /// <summary>
        /// Four numbered SNMP slots follow, each with interface and trap flags, an address, an
        /// interface port and a trap port. The interface flags, addresses and ports mark the
        /// gateway dirty; the trap-active flags raise events but are not mapped to IsDirty.
        /// </summary>
        private bool _SNMPInterface1Active;
        [DBProp("SNMPInterface1Active")]
        public bool SNMPInterface1Active
        {
            get { return _SNMPInterface1Active; }
            set
            {
                var oldValue = SNMPInterface1Active;
                _SNMPInterface1Active = value;

                if (oldValue != SNMPInterface1Active)
                    OnPropertyChanged("SNMPInterface1Active");
            }
        }

        private bool _SNMPTrap1Active;
        [DBProp("SNMPTrap1Active")]
        public bool SNMPTrap1Active
        {
            get { return _SNMPTrap1Active; }
            set
            {
                var oldValue = SNMPTrap1Active;
                _SNMPTrap1Active = value;

                if (oldValue != SNMPTrap1Active)
                    OnPropertyChanged("SNMPTrap1Active");
            }
        }

        private bool _SNMPInterface2Active;
        [DBProp("SNMPInterface2Active")]
        public bool SNMPInterface2Active
        {
            get { return _SNMPInterface2Active; }
            set
            {
                var oldValue = SNMPInterface2Active;
                _SNMPInterface2Active = value;

                if (oldValue != SNMPInterface2Active)
                    OnPropertyChanged("SNMPInterface2Active");
            }
        }

        private bool _SNMPTrap2Active;
        [DBProp("SNMPTrap2Active")]
        public bool SNMPTrap2Active
        {
            get { return _SNMPTrap2Active; }
            set
            {
                var oldValue = SNMPTrap2Active;
                _SNMPTrap2Active = value;

                if (oldValue != SNMPTrap2Active)
                    OnPropertyChanged("SNMPTrap2Active");
            }
        }

        private bool _SNMPInterface3Active;
        [DBProp("SNMPInterface3Active")]
        public bool SNMPInterface3Active
        {
            get { return _SNMPInterface3Active; }
            set
            {
                var oldValue = SNMPInterface3Active;
                _SNMPInterface3Active = value;

                if (oldValue != SNMPInterface3Active)
                    OnPropertyChanged("SNMPInterface3Active");
            }
        }

        private bool _SNMPTrap3Active;
        [DBProp("SNMPTrap3Active")]
        public bool SNMPTrap3Active
        {
            get { return _SNMPTrap3Active; }
            set
            {
                var oldValue = SNMPTrap3Active;
                _SNMPTrap3Active = value;

                if (oldValue != SNMPTrap3Active)
                    OnPropertyChanged("SNMPTrap3Active");
            }
        }

        private bool _SNMPInterface4Active;
        [DBProp("SNMPInterface4Active")]
        public bool SNMPInterface4Active
        {
            get { return _SNMPInterface4Active; }
            set
            {
                var oldValue = SNMPInterface4Active;
                _SNMPInterface4Active = value;

                if (oldValue != SNMPInterface4Active)
                    OnPropertyChanged("SNMPInterface4Active");
            }
        }

        private bool _SNMPTrap4Active;
        [DBProp("SNMPTrap4Active")]
        public bool SNMPTrap4Active
        {
            get { return _SNMPTrap4Active; }
            set
            {
                var oldValue = SNMPTrap4Active;
                _SNMPTrap4Active = value;

                if (oldValue != SNMPTrap4Active)
                    OnPropertyChanged("SNMPTrap4Active");
            }
        }

        /// <summary>
        /// The four SNMP address setters store null as an empty string before comparing, so a null
        /// assignment over an empty address raises nothing.
        /// </summary>
        private string _SNMPInterfaceAddress1 = string.Empty;

        [DBProp("SNMPInterfaceAddress1", AllowNull = true, MaxLength = 255)]
        public string SNMPInterfaceAddress1
        {
            get { return _SNMPInterfaceAddress1; }
            set
            {
                var oldValue = SNMPInterfaceAddress1;
                _SNMPInterfaceAddress1 = value == null ? string.Empty : value;

                if (oldValue != SNMPInterfaceAddress1)
                    OnPropertyChanged("SNMPInterfaceAddress1");
            }
        }

        private string _SNMPInterfaceAddress2 = string.Empty;
        [DBProp("SNMPInterfaceAddress2", AllowNull = true, MaxLength = 255)]
        public string SNMPInterfaceAddress2
        {
            get { return _SNMPInterfaceAddress2; }
            set
            {
                var oldValue = SNMPInterfaceAddress2;
                _SNMPInterfaceAddress2 = value == null ? string.Empty : value;

                if (oldValue != SNMPInterfaceAddress2)
                    OnPropertyChanged("SNMPInterfaceAddress2");
            }
        }

        private string _SNMPInterfaceAddress3 = string.Empty;
        [DBProp("SNMPInterfaceAddress3", AllowNull = true, MaxLength = 255)]
        public string SNMPInterfaceAddress3
        {
            get { return _SNMPInterfaceAddress3; }
            set
            {
                var oldValue = SNMPInterfaceAddress3;
                _SNMPInterfaceAddress3 = value == null ? string.Empty : value;

                if (oldValue != SNMPInterfaceAddress3)
                    OnPropertyChanged("SNMPInterfaceAddress3");
            }
        }

        private string _SNMPInterfaceAddress4 = string.Empty;
        [DBProp("SNMPInterfaceAddress4", AllowNull = true, MaxLength = 255)]
        public string SNMPInterfaceAddress4
        {
            get { return _SNMPInterfaceAddress4; }
            set
            {
                var oldValue = SNMPInterfaceAddress4;
                _SNMPInterfaceAddress4 = value == null ? string.Empty : value;

                if (oldValue != SNMPInterfaceAddress4)
                    OnPropertyChanged("SNMPInterfaceAddress4");
            }
        }

        /// <summary>
        /// The port values start at int.MinValue. Any change, including a first assignment away
        /// from the sentinel, marks the gateway dirty.
        /// </summary>
        private int _SNMPInterfacePort1 = int.MinValue;
        [DBProp("SNMPInterfacePort1")]
        public int SNMPInterfacePort1
        {
            get { return _SNMPInterfacePort1; }
            set
            {
                var oldValue = SNMPInterfacePort1;
                _SNMPInterfacePort1 = value;

                if (oldValue != SNMPInterfacePort1)
                    OnPropertyChanged("SNMPInterfacePort1");
            }
        }

        private int _SNMPInterfacePort2 = int.MinValue;
        [DBProp("SNMPInterfacePort2")]
        public int SNMPInterfacePort2
        {
            get { return _SNMPInterfacePort2; }
            set
            {
                var oldValue = SNMPInterfacePort2;
                _SNMPInterfacePort2 = value;

                if (oldValue != SNMPInterfacePort2)
                    OnPropertyChanged("SNMPInterfacePort2");
            }
        }

        private int _SNMPInterfacePort3 = int.MinValue;
        [DBProp("SNMPInterfacePort3")]
        public int SNMPInterfacePort3
        {
            get { return _SNMPInterfacePort3; }
            set
            {
                var oldValue = SNMPInterfacePort3;
                _SNMPInterfacePort3 = value;

                if (oldValue != SNMPInterfacePort3)
                    OnPropertyChanged("SNMPInterfacePort3");
            }
        }

        private int _SNMPInterfacePort4 = int.MinValue;
        [DBProp("SNMPInterfacePort4")]
        public int SNMPInterfacePort4
        {
            get { return _SNMPInterfacePort4; }
            set
            {
                var oldValue = SNMPInterfacePort4;
                _SNMPInterfacePort4 = value;

                if (oldValue != SNMPInterfacePort4)
                    OnPropertyChanged("SNMPInterfacePort4");
            }
        }

        private int _SNMPTrapPort1 = int.MinValue;
        [DBProp("SNMPTrapPort1")]
        public int SNMPTrapPort1
        {
            get { return _SNMPTrapPort1; }
            set
            {
                var oldValue = SNMPTrapPort1;
                _SNMPTrapPort1 = value;

                if (oldValue != SNMPTrapPort1)
                    OnPropertyChanged("SNMPTrapPort1");
            }
        }

        private int _SNMPTrapPort2 = int.MinValue;
        [DBProp("SNMPTrapPort2")]
        public int SNMPTrapPort2
        {
            get { return _SNMPTrapPort2; }
            set
            {
                var oldValue = SNMPTrapPort2;
                _SNMPTrapPort2 = value;

                if (oldValue != SNMPTrapPort2)
                    OnPropertyChanged("SNMPTrapPort2");
            }
        }

        private int _SNMPTrapPort3 = int.MinValue;
        [DBProp("SNMPTrapPort3")]
        public int SNMPTrapPort3
        {
            get { return _SNMPTrapPort3; }
            set
            {
                var oldValue = SNMPTrapPort3;
                _SNMPTrapPort3 = value;

                if (oldValue != SNMPTrapPort3)
                    OnPropertyChanged("SNMPTrapPort3");
            }
        }

        private int _SNMPTrapPort4 = int.MinValue;
        [DBProp("SNMPTrapPort4")]
        public int SNMPTrapPort4
        {
            get { return _SNMPTrapPort4; }
            set
            {
                var oldValue = SNMPTrapPort4;
                _SNMPTrapPort4 = value;

                if (oldValue != SNMPTrapPort4)
                    OnPropertyChanged("SNMPTrapPort4");
            }
        }

        /// <summary>
        /// Null is stored as given here, unlike the SNMP addresses. A change marks the gateway
        /// dirty.
        /// </summary>
        private string _SNMPCommunityString = string.Empty;

        [DBProp("SNMPCommunityString", MaxLength = 255, AllowNull = true)]
        public string SNMPCommunityString
        {
            get { return _SNMPCommunityString; }
            set
            {
                var oldValue = _SNMPCommunityString;
                _SNMPCommunityString = value;

                if (oldValue != _SNMPCommunityString)
                    OnPropertyChanged("SNMPCommunityString");
            }
        }

        /// <summary>
        /// Plain flag setter with no change event.
        /// </summary>
        private bool _RequestConfigPage;
        [DBProp("RequestConfigPage")]
        public bool RequestConfigPage
        {
            get { return _RequestConfigPage; }
            set
            {
                _RequestConfigPage = value;
            }
        }

        /// <summary>
        /// Starts at double.MinValue. A change marks the gateway dirty.
        /// </summary>
        private double _GPSReportInterval = double.MinValue;
        [DBProp("GPSReportInterval")]
        public double GPSReportInterval
        {
            get { return _GPSReportInterval; }
            set
            {
                var oldValue = GPSReportInterval;
                _GPSReportInterval = value;

                if (oldValue != GPSReportInterval)
                    OnPropertyChanged("GPSReportInterval");
            }
        }

        /// <summary>
        /// Foreign key to the PowerSource table. Changing it does not clear the cached PowerSource
        /// below, so an already loaded object keeps being returned.
        /// </summary>
        private long _PowerSourceID = long.MinValue;
        [DBForeignKey("PowerSource", "PowerSourceID")]
        [DBProp("PowerSourceID", AllowNull = true)]
        public long PowerSourceID
        {
            get { return _PowerSourceID; }
            set
            {
                _PowerSourceID = value;
            }
        }

        /// <summary>
        /// Loaded on first access from PowerSourceID and cached. Only a non-null result is kept;
        /// when Load returns null, the next read tries again.
        /// </summary>
        private PowerSource _PowerSource;
        public PowerSource PowerSource
        {
            get
            {
                try
                {
                    if (_PowerSource == null)
                        _PowerSource = PowerSource.Load(PowerSourceID);
                    return _PowerSource;
                }
                catch (Exception ex)
                {
                    // Any exception from the lookup is logged and turned into a null result, so
                    // callers such as Battery must handle null.
                    ex.Log();
                    return null;
                }
            }
        }

        /// <summary>
        /// Set by OnPropertyChanged when the Sensorhood ID or transmission count changes. Its own
        /// event name is not mapped further, so nothing cascades.
        /// </summary>
        private bool _SensorhoodConfigDirty = false;
        [DBProp("SensorhoodConfigDirty", AllowNull = false, DefaultValue = false)]
        public bool SensorhoodConfigDirty
        {
            get { return _SensorhoodConfigDirty; }
            set
            {
                var oldValue = SensorhoodConfigDirty;
                _SensorhoodConfigDirty = value;

                if (oldValue != SensorhoodConfigDirty && !SuppressPropertyChangedEvent)
                    OnPropertyChanged("SensorhoodConfigDirty");
            }
        }

        private long _SensorhoodID = long.MinValue;
        [DBProp("SensorhoodID", AllowNull = true)]
        public long SensorhoodID
        {
            get { return _SensorhoodID; }
            set
            {
                var oldValue = SensorhoodID;
                _SensorhoodID = value;

                if (oldValue != SensorhoodID && !SuppressPropertyChangedEvent)
                    OnPropertyChanged("SensorhoodID");
            }
        }

        /// <summary>
        /// int.MinValue is the unset marker and reads as 10, so a gateway with no stored count
        /// reports 10. Because oldValue also goes through the getter, assigning 10 over an unset
        /// field raises nothing.
        /// </summary>
        private int _SensorhoodTransmitions = int.MinValue;
        [DBProp("SensorhoodTransmitions", AllowNull = true)]
        public int SensorhoodTransmitions
        {
            get
            {
                if (_SensorhoodTransmitions == int.MinValue)
                    return 10;
                else
                    return _SensorhoodTransmitions;
            }
            set
            {
                var oldValue = SensorhoodTransmitions;
                _SensorhoodTransmitions = value;

                if (oldValue != SensorhoodTransmitions && !SuppressPropertyChangedEvent)
                    OnPropertyChanged("SensorhoodTransmitions");
            }
        }

        /// <summary>
        /// isEnterpriseHost, UrgentTraffic, DecryptFailureDate and SendWatchDogTest are plain
        /// setters that raise no events. OnPropertyChanged does test the name "isEnterpriseHost",
        /// but this setter never passes it.
        /// </summary>
        private bool _isEnterpriseHost = false;
        [DBProp("isEnterpriseHost", AllowNull = false, DefaultValue = 0)]
        public bool isEnterpriseHost
        {
            get { return _isEnterpriseHost; }
            set { _isEnterpriseHost = value; }
        }

        private bool _UrgentTraffic = false;
        [DBProp("UrgentTraffic", AllowNull = false, DefaultValue = false)]
        public bool UrgentTraffic
        {
            get { return _UrgentTraffic; }
            set { _UrgentTraffic = value; }
        }

        private DateTime _DecryptFailureDate = DateTime.MinValue;
        [DBProp("DecryptFailureDate")]
        public DateTime DecryptFailureDate
        {
            get { return _DecryptFailureDate; }
            set
            {
                _DecryptFailureDate = value;
            }
        }

        private bool _SendWatchDogTest = false;
        [DBProp("SendWatchDogTest")]
        public bool SendWatchDogTest
        {
            get { return _SendWatchDogTest; }
            set
            {
                _SendWatchDogTest = value;
            }
        }

        /// <summary>
        /// Field initializer sets a fixed starting value; isPaused compares this property against
        /// the current time.
        /// </summary>
        private DateTime _resumeNotificationDate = new DateTime(2010, 1, 1);
        [DBProp("resumeNotificationDate", AllowNull = true)]
        public DateTime resumeNotificationDate
        {
            get { return _resumeNotificationDate; }
            set { _resumeNotificationDate = value; }
        }

        /// <summary>
        /// Paused while the resume date lies in the future. The comparison uses UtcNow, so a stored
        /// local time would shift the end of the pause by the UTC offset.
        /// </summary>
        public bool isPaused()
        {
            return resumeNotificationDate > DateTime.UtcNow;
        }



        /// <summary>
        /// Local flag whose event is raised on change but not mapped to IsDirty.
        /// </summary>
        private bool _IsUnlocked = false;
        [DBProp("IsUnlocked", AllowNull = true)]
        public bool IsUnlocked
        {
            get { return _IsUnlocked; }
            set
            {
                var oldValue = _IsUnlocked;
                _IsUnlocked = value;

                if (oldValue != IsUnlocked)
                    OnPropertyChanged("IsUnlocked");
            }
        }

        /// <summary>
        /// Holds a 16-byte key. The getter replaces a missing or wrong-length value with a fresh
        /// default, so readers always get exactly 16 bytes.
        /// </summary>
        private byte[] _SecurityKey;
        [DBProp("SecurityKey", AllowNull = true)]
        public byte[] SecurityKey
        {
            get
            {
                // Example: a stored 8-byte array is replaced on read and that replacement stays in
                // the field, so the short array is gone for good after the first read.
                if (_SecurityKey == null || _SecurityKey.Length != 16)
                    _SecurityKey = DefaultSecurityKey();
                return _SecurityKey;
            }
            set
            {
                var changed = false;
                // The comparison runs before assignment and reads the current key through the
                // getter. Null input is compared with the default key, and an array shorter than
                // 16 bytes makes the comparison return false, so it counts as a change. Null is
                // then stored as given, and the getter later returns a default in its place.
                if (!EqualToSecurityKey(value) && !SuppressPropertyChangedEvent)
                    changed = true;

                _SecurityKey = value;

                if (changed)
                    OnPropertyChanged("SecurityKey");
            }
        }

        /// <summary>
        /// Not mapped. Converts the key to and from a string form using the
        /// FormatBytesToStringArray and FormatStringToByteArray extensions.
        /// </summary>
        public string SecurityKeyString
        {
            get
            {
                return SecurityKey.FormatBytesToStringArray();
            }
            set
            {
                var bytes = value.FormatStringToByteArray();
                // The parsed result must be exactly 16 bytes, otherwise an ArgumentException is
                // thrown before anything is stored. On success the string is parsed again and
                // assigned through SecurityKey, so the normal change check and event follow.
                if (bytes.Length != 16)
                    throw new ArgumentException("Invalid Security Key Length");
                SecurityKey = value.FormatStringToByteArray();
            }
        }

        /// <summary>
        /// Returns a new array on every call, so a caller that writes into the result cannot alter
        /// the key another gateway reads.
        /// </summary>
        public static byte[] DefaultSecurityKey()
        {
            return new byte[16];
        }

        /// <summary>
        /// Backing field for UpdateRadioFirmware. RadioFirmwareUpdateID below uses
        /// _RadioFirmwareUpdateID, which is declared further down and starts at long.MinValue; it
        /// is a foreign key to the BSNFirmware table.
        /// </summary>
        private bool _UpdateRadioFirmware = false;
        [DBProp("RadioFirmwareUpdateID")]
        [DBForeignKey("BSNFirmware", "BSNFirmwareID")]
        public long RadioFirmwareUpdateID
        {
            get { return _RadioFirmwareUpdateID; }
            set
            {
                _RadioFirmwareUpdateID = value;
            }
        }

        [DBProp("UpdateRadioFirmware", DefaultValue = false)]
        public bool UpdateRadioFirmware
        {
            get { return _UpdateRadioFirmware; }
            set
            {
                _UpdateRadioFirmware = value;
            }
        }

        /// <summary>
        /// Plain flag setter with no change event.
        /// </summary>
        private bool _RadioFirmwareUpdateInProgress = false;
        [DBProp("RadioFirmwareUpdateInProgress")]
        public bool RadioFirmwareUpdateInProgress
        {
            get { return _RadioFirmwareUpdateInProgress; }
            set
            {
                _RadioFirmwareUpdateInProgress = value;
            }
        }

        private long _RadioFirmwareUpdateID = long.MinValue;

        /// <summary>
        /// The descriptive strings from here to Note are plain setters that store null as given and
        /// raise no events. Note allows up to 2000 characters, the others 255.
        /// </summary>
        private string _GenerationType = string.Empty;
        [DBProp("GenerationType", MaxLength = 255, AllowNull = true)]
        public string GenerationType
        {
            get { return _GenerationType; }
            set
            {
                _GenerationType = value;
            }
        }

        private DateTime _StartDate = DateTime.MinValue;
        [DBProp("StartDate")]
        public DateTime StartDate
        {
            get { return _StartDate; }
            set
            {
                _StartDate = value;
            }
        }

        private string _Make = string.Empty;
        [DBProp("Make", MaxLength = 255, AllowNull = true)]
        public string Make
        {
            get { return _Make; }
            set
            {
                _Make = value;
            }
        }

        private string _Model = string.Empty;
        [DBProp("Model", MaxLength = 255, AllowNull = true)]
        public string Model
        {
            get { return _Model; }
            set
            {
                _Model = value;
            }
        }

        private string _SerialNumber = string.Empty;
        [DBProp("SerialNumber", MaxLength = 255, AllowNull = true)]
        public string SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                _SerialNumber = value;
            }
        }

        private string _Location = string.Empty;
        [DBProp("Location", MaxLength = 255, AllowNull = true)]
        public string Location
        {
            get { return _Location; }
            set
            {
                _Location = value;
            }
        }

        private string _Description = string.Empty;
        [DBProp("Description", MaxLength = 255, AllowNull = true)]
        public string Description
        {
            get { return _Description; }
            set
            {
                _Description = value;
            }
        }

        private string _Note = string.Empty;
        [DBProp("Note", MaxLength = 2000, AllowNull = true)]
        public string Note
        {
            get { return _Note; }
            set
            {
                _Note = value;
            }
        }

        /// <summary>
        /// Plain integer starting at 0 with no change event.
        /// </summary>
        private int _SystemOptions = 0;
        [DBProp("SystemOptions")]
        public int SystemOptions
        {
            get { return _SystemOptions; }
            set
            {
                _SystemOptions = value;
            }
        }

        /// <summary>
        /// int.MinValue reads as 1883, and the getter writes that default into the field, so the
        /// first read replaces the sentinel. Assigning int.MinValue later makes the next read
        /// return 1883 again.
        /// </summary>
        private int _MQTTPort = int.MinValue;
        [DBProp("MQTTPort")]
        public int MQTTPort
        {
            get
            {
                if (_MQTTPort == int.MinValue)
                    _MQTTPort = 1883;

                return _MQTTPort;
            }
            set
            {
                // oldValue comes through the defaulting getter, so setting 1883 on an unset field
                // compares 1883 with 1883 and raises nothing. The MQTT events are not mapped to
                // IsDirty.
                var oldValue = MQTTPort;
                _MQTTPort = value;

                if (oldValue != MQTTPort)
                    OnPropertyChanged("MQTTPort");
            }
        }

        /// <summary>
        /// The MQTT string getters turn a whitespace-only value into an empty string and keep that
        /// in the field. For example, "   " is read and stored as "". The setters map null to an
        /// empty string.
        /// </summary>
        private string _MQTTBrokerAddress = string.Empty;
        [DBProp("MQTTBrokerAddress", AllowNull = true, MaxLength = 255)]
        public string MQTTBrokerAddress
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_MQTTBrokerAddress))
                    _MQTTBrokerAddress = string.Empty;
                return _MQTTBrokerAddress;
            }
            set
            {
                var oldValue = MQTTBrokerAddress;
                if (value == null)
                    _MQTTBrokerAddress = string.Empty;
                else
                    _MQTTBrokerAddress = value;

                if (oldValue != MQTTBrokerAddress)
                    OnPropertyChanged("MQTTBrokerAddress");
            }
        }

        private string _MQTTUser = string.Empty;
        [DBProp("MQTTUser", AllowNull = true, MaxLength = 255)]
        public string MQTTUser
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_MQTTUser))
                    _MQTTUser = string.Empty;
                return _MQTTUser;
            }
            set
            {
                var oldValue = MQTTUser;
                if (value == null)
                    _MQTTUser = string.Empty;
                else
                    _MQTTUser = value;

                if (oldValue != MQTTUser)
                    OnPropertyChanged("MQTTUser");
            }
        }

        private string _MQTTPassword = string.Empty;
        [DBProp("MQTTPassword", AllowNull = true, MaxLength = 255)]
        public string MQTTPassword
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_MQTTPassword))
                    _MQTTPassword = string.Empty;
                return _MQTTPassword;
            }
            set
            {
                var oldValue = MQTTPassword;
                if (value == null)
                    _MQTTPassword = string.Empty;
                else
                    _MQTTPassword = value;

                if (oldValue != MQTTPassword)
                    OnPropertyChanged("MQTTPassword");
            }
        }

        private string _MQTTClientID = string.Empty;
        [DBProp("MQTTClientID", AllowNull = true, MaxLength = 255)]
        public string MQTTClientID
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_MQTTClientID))
                    _MQTTClientID = string.Empty;
                return _MQTTClientID;
            }
            set
            {
                var oldValue = MQTTClientID;
                if (value == null)
                    _MQTTClientID = string.Empty;
                else
                    _MQTTClientID = value;

                if (oldValue != MQTTClientID)
                    OnPropertyChanged("MQTTClientID");
            }
        }

        private string _MQTTClientTopic = string.Empty;
        [DBProp("MQTTClientTopic", AllowNull = true, MaxLength = 255)]
        public string MQTTClientTopic
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_MQTTClientTopic))
                    _MQTTClientTopic = string.Empty;
                return _MQTTClientTopic;
            }
            set
            {
                var oldValue = MQTTClientTopic;
                if (value == null)
                    _MQTTClientTopic = string.Empty;
                else
                    _MQTTClientTopic = value;

                if (oldValue != MQTTClientTopic)
                    OnPropertyChanged("MQTTClientTopic");
            }
        }

        /// <summary>
        /// The MQTT number getters share MQTTPort's pattern of writing a default in place of
        /// int.MinValue on first read: 300 here, then 60 for keep-alive, 30 for acknowledgement
        /// timeout, 50 for the flush limit and 0 for the behavior flags.
        /// </summary>
        private int _MQTTPublicationInterval = int.MinValue;
        [DBProp("MQTTPublicationInterval")]
        public int MQTTPublicationInterval
        {
            get
            {
                if (_MQTTPublicationInterval == int.MinValue)
                    _MQTTPublicationInterval = 300;

                return _MQTTPublicationInterval;
            }
            set
            {
                var oldValue = MQTTPublicationInterval;
                _MQTTPublicationInterval = value;

                if (oldValue != MQTTPublicationInterval)
                    OnPropertyChanged("MQTTPublicationInterval");
            }
        }

        private int _MQTTKeepAlive = int.MinValue;
        [DBProp("MQTTKeepAlive")]
        public int MQTTKeepAlive
        {
            get
            {
                if (_MQTTKeepAlive == int.MinValue)
                    _MQTTKeepAlive = 60;

                return _MQTTKeepAlive;
            }
            set
            {
                var oldValue = MQTTKeepAlive;
                _MQTTKeepAlive = value;

                if (oldValue != MQTTKeepAlive)
                    OnPropertyChanged("MQTTKeepAlive");
            }
        }

        private int _MQTTAckTimeout = int.MinValue;
        [DBProp("MQTTAckTimeout")]
        public int MQTTAckTimeout
        {
            get
            {
                if (_MQTTAckTimeout == int.MinValue)
                    _MQTTAckTimeout = 30;

                return _MQTTAckTimeout;
            }
            set
            {
                var oldValue = MQTTAckTimeout;
                _MQTTAckTimeout = value;

                if (oldValue != MQTTAckTimeout)
                    OnPropertyChanged("MQTTAckTimeout");
            }
        }

        private int _MQTTQueueFlushLimit = int.MinValue;
        [DBProp("MQTTQueueFlushLimit")]
        public int MQTTQueueFlushLimit
        {
            get
            {
                if (_MQTTQueueFlushLimit == int.MinValue)
                    _MQTTQueueFlushLimit = 50;

                return _MQTTQueueFlushLimit;
            }
            set
            {
                var oldValue = MQTTQueueFlushLimit;
                _MQTTQueueFlushLimit = value;

                if (oldValue != MQTTQueueFlushLimit)
                    OnPropertyChanged("MQTTQueueFlushLimit");
            }
        }

        private int _MQTTBehaviorFlags = int.MinValue;
        [DBProp("MQTTBehaviorFlags")]
        public int MQTTBehaviorFlags
        {
            get
            {
                if (_MQTTBehaviorFlags == int.MinValue)
                    _MQTTBehaviorFlags = 0;

                return _MQTTBehaviorFlags;
            }
            set
            {
                var oldValue = MQTTBehaviorFlags;
                _MQTTBehaviorFlags = value;

                if (oldValue != MQTTBehaviorFlags)
                    OnPropertyChanged("MQTTBehaviorFlags");
            }
        }

        /// <summary>
        /// The MQTT, NTP, HTTP and BACnet settings below raise events on change, but none of their
        /// names marks the gateway dirty.
        /// </summary>
        private bool _MQTTInterfaceActive;
        [DBProp("MQTTInterfaceActive")]
        public bool MQTTInterfaceActive
        {
            get { return _MQTTInterfaceActive; }
            set
            {
                var oldValue = MQTTInterfaceActive;
                _MQTTInterfaceActive = value;

                if (oldValue != MQTTInterfaceActive)
                    OnPropertyChanged("MQTTInterfaceActive");
            }
        }

        private bool _NTPInterfaceActive;
        [DBProp("NTPInterfaceActive")]
        public bool NTPInterfaceActive
        {
            get { return _NTPInterfaceActive; }
            set
            {
                var oldValue = NTPInterfaceActive;
                _NTPInterfaceActive = value;

                if (oldValue != NTPInterfaceActive)
                    OnPropertyChanged("NTPInterfaceActive");
            }
        }

        /// <summary>
        /// Null is stored as given rather than turned into an empty string.
        /// </summary>
        private string _NTPServerIP = string.Empty;
        [DBProp("NTPServerIP", MaxLength = 255, AllowNull = true)]
        public string NTPServerIP
        {
            get { return _NTPServerIP; }
            set
            {
                var oldValue = NTPServerIP;
                _NTPServerIP = value;

                if (oldValue != NTPServerIP)
                    OnPropertyChanged("NTPServerIP");
            }
        }

        private double _NTPMinSampleRate = Double.MinValue;
        [DBProp("NTPMinSampleRate")]
        public double NTPMinSampleRate
        {
            get { return _NTPMinSampleRate; }
            set
            {
                var oldValue = NTPMinSampleRate;
                _NTPMinSampleRate = value;

                if (oldValue != NTPMinSampleRate)
                    OnPropertyChanged("NTPMinSampleRate");
            }
        }

        private bool _HTTPInterfaceActive;
        [DBProp("HTTPInterfaceActive")]
        public bool HTTPInterfaceActive
        {
            get { return _HTTPInterfaceActive; }
            set
            {
                var oldValue = HTTPInterfaceActive;
                _HTTPInterfaceActive = value;

                if (oldValue != HTTPInterfaceActive)
                    OnPropertyChanged("HTTPInterfaceActive");
            }
        }

        private double _HTTPServiceTimeout = Double.MinValue;
        [DBProp("HTTPServiceTimeout")]
        public double HTTPServiceTimeout
        {
            get { return _HTTPServiceTimeout; }
            set
            {
                var oldValue = HTTPServiceTimeout;
                _HTTPServiceTimeout = value;

                if (oldValue != HTTPServiceTimeout)
                    OnPropertyChanged("HTTPServiceTimeout");
            }
        }

        private bool _BacnetInterfaceActive;
        [DBProp("BacnetInterfaceActive")]
        public bool BacnetInterfaceActive
        {
            get { return _BacnetInterfaceActive; }
            set
            {
                var oldValue = BacnetInterfaceActive;
                _BacnetInterfaceActive = value;

                if (oldValue != BacnetInterfaceActive)
                    OnPropertyChanged("BacnetInterfaceActive");
            }
        }
        /// <summary>
        /// Raises an event on change; the name is not mapped to IsDirty.
        /// </summary>
        private bool _DisableNetworkOnServerError;
        [DBProp("DisableNetworkOnServerError")]
        public bool DisableNetworkOnServerError
        {
            get { return _DisableNetworkOnServerError; }
            set
            {
                var oldValue = DisableNetworkOnServerError;
                _DisableNetworkOnServerError = value;

                if (oldValue != DisableNetworkOnServerError)
                    OnPropertyChanged("DisableNetworkOnServerError");
            }
        }

        /// <summary>
        /// Only positive values are accepted; 0 or a negative value leaves the current interval
        /// unchanged, so no event is raised. Example: with 30 stored, assigning -5 keeps 30.
        /// </summary>
        private int _ResetInterval = 0;
        [DBProp("ResetInterval")]
        public int ResetInterval
        {
            get { return _ResetInterval; }
            set
            {
                var oldValue = ResetInterval;
                if (value > 0)
                    _ResetInterval = value;

                if (oldValue != ResetInterval)
                    OnPropertyChanged("ResetInterval");
            }
        }

        /// <summary>
        /// Null is stored as an empty string. No event is raised, and the column is limited to 75
        /// characters.
        /// </summary>
        private string _SKU = string.Empty;
        [DBProp("SKU", MaxLength = 75, AllowNull = true)]
        public string SKU
        {
            get { return _SKU; }
            set
            {

                if (value == null)
                    _SKU = string.Empty;
                else
                    _SKU = value;
            }
        }

        /// <summary>
        /// Starts as true, so an object built with new, or filled by the base loader, raises no
        /// events and sets no dirty flags. The Load helpers below switch it off, and several
        /// setters also test it directly.
        /// </summary>
        private bool _SuppressPropertyChangedEvent = true;
        public bool SuppressPropertyChangedEvent
        {
            get { return _SuppressPropertyChangedEvent; }
            set { _SuppressPropertyChangedEvent = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing while suppression is on. Otherwise it notifies subscribers and then sets
        /// IsDirty for device settings, or SensorhoodConfigDirty for the Sensorhood values. Setting
        /// those flags calls back into this method with their own names, which are not matched
        /// below, so the chain stops after one extra call.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (SuppressPropertyChangedEvent)
                return;

            // A subscriber that throws is logged and swallowed, so the dirty flags below are still
            // set after a failing handler.
            try
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex) { ex.Log(); }

            // Subscribers run before these flags are set, so a handler that reads IsDirty during
            // the event may still see the old value. Names not listed here change nothing beyond
            // the event.
            if (propertyName == "ReportInterval") { IsDirty = true; }
            if (propertyName == "PollInterval") { IsDirty = true; }
            if (propertyName == "ServerHostAddress") { IsDirty = true; }
            if (propertyName == "isEnterpriseHost") { IsDirty = true; }
            if (propertyName == "Port") { IsDirty = true; }
            if (propertyName == "ServerHostAddress2") { IsDirty = true; }
            if (propertyName == "Port2") { IsDirty = true; }
            if (propertyName == "ChannelMask") { IsDirty = true; }
            if (propertyName == "NetworkIDFilter") { IsDirty = true; }
            if (propertyName == "GatewayIP") { IsDirty = true; }
            if (propertyName == "GatewaySubnet") { IsDirty = true; }
            if (propertyName == "DefaultRouterIP") { IsDirty = true; }
            if (propertyName == "GatewayDNS") { IsDirty = true; }
            if (propertyName == "SecondaryDNS") { IsDirty = true; }
            if (propertyName == "ObserveAware") { IsDirty = true; }
            if (propertyName == "NetworkListInterval") { IsDirty = true; }
            if (propertyName == "CellAPNName") { IsDirty = true; }
            if (propertyName == "Username") { IsDirty = true; }
            if (propertyName == "Password") { IsDirty = true; }
            if (propertyName == "ErrorHeartbeat") { IsDirty = true; }
            if (propertyName == "LedActiveTime") { IsDirty = true; }
            if (propertyName == "SingleQueueExpiration") { IsDirty = true; }
            if (propertyName == "ServerInterfaceActive") { IsDirty = true; }
            if (propertyName == "RealTimeInterfaceActive") { IsDirty = true; }
            if (propertyName == "ModbusInterfaceActive") { IsDirty = true; }
            if (propertyName == "RealTimeInterfaceTimeout") { IsDirty = true; }
            if (propertyName == "RealTimeInterfacePort") { IsDirty = true; }
            if (propertyName == "ModbusInterfaceTimeout") { IsDirty = true; }
            if (propertyName == "ModbusInterfacePort") { IsDirty = true; }
            if (propertyName == "SNMPInterface1Active") { IsDirty = true; }
            if (propertyName == "SNMPInterface2Active") { IsDirty = true; }
            if (propertyName == "SNMPInterface3Active") { IsDirty = true; }
            if (propertyName == "SNMPInterface4Active") { IsDirty = true; }
            if (propertyName == "SNMPInterfaceAddress1") { IsDirty = true; }
            if (propertyName == "SNMPInterfaceAddress2") { IsDirty = true; }
            if (propertyName == "SNMPInterfaceAddress3") { IsDirty = true; }
            if (propertyName == "SNMPInterfaceAddress4") { IsDirty = true; }
            if (propertyName == "SNMPInterfacePort1") { IsDirty = true; }
            if (propertyName == "SNMPInterfacePort2") { IsDirty = true; }
            if (propertyName == "SNMPInterfacePort3") { IsDirty = true; }
            if (propertyName == "SNMPInterfacePort4") { IsDirty = true; }
            if (propertyName == "SNMPTrapPort1") { IsDirty = true; }
            if (propertyName == "SNMPTrapPort2") { IsDirty = true; }
            if (propertyName == "SNMPTrapPort3") { IsDirty = true; }
            if (propertyName == "SNMPTrapPort4") { IsDirty = true; }
            if (propertyName == "GPSReportInterval") { IsDirty = true; }
            if (propertyName == "GatewayPowerMode") { IsDirty = true; }
            if (propertyName == "SecurityKey") { IsDirty = true; }
            if (propertyName == "GatewayCommunicationPreference") { IsDirty = true; }
            if (propertyName == "SNMPCommunityString") { IsDirty = true; }
            if (propertyName == "LocalConfigTimeout") { IsDirty = true; }
            if (propertyName == "LocalConfigPort") { IsDirty = true; }

            // Sensorhood changes set their own dirty flag instead of IsDirty, so they are tracked
            // separately from the device settings.
            if (propertyName == "SensorhoodID") { SensorhoodConfigDirty = true; }
            if (propertyName == "SensorhoodTransmitions") { SensorhoodConfigDirty = true; }

        }

        /// <summary>
        /// Builds a 14-byte command: byte 0 holds a fixed leading value, bytes 1 to 4 the gateway
        /// ID, bytes 5 to 8 the firmware ID, bytes 9 to 12 the firmware size, and byte 13 the
        /// flags. Only the low byte of flags is kept.
        /// </summary>
        public static byte[] InitiateFirmwareUpdate(long gatewayID, long firmwareID, int firmwareSize, int flags)
        {
            var data = new byte[14];

            data[0] = 0xF4;
            // BitConverter writes in the machine's byte order, which is little-endian on common
            // platforms; gateway ID 1000 then becomes E8 03 00 00. Each value is cast to uint
            // first, so only values that fit in 32 bits come through unchanged.
            Array.Copy(BitConverter.GetBytes((uint)gatewayID), 0, data, 1, 4);
            Array.Copy(BitConverter.GetBytes((uint)firmwareID), 0, data, 5, 4);
            Array.Copy(BitConverter.GetBytes((uint)firmwareSize), 0, data, 9, 4);
            data[13] = (byte)flags;
            return data;
        }

        /// <summary>
        /// hasActionControlCommand, AutoConfigActionCommandTime and SendUnlockRequest are plain
        /// setters with no events. The command time starts at 5, matching the column default.
        /// </summary>
        private bool _hasActionControlCommand = false;
        [DBProp("hasActionControlCommand")]
        public bool hasActionControlCommand
        {
            get { return _hasActionControlCommand; }
            set { _hasActionControlCommand = value; }
        }

        private int _AutoConfigActionCommandTime = 5;
        [DBProp("AutoConfigActionCommandTime", DefaultValue = 5)]
        public int AutoConfigActionCommandTime
        {
            get { return _AutoConfigActionCommandTime; }
            set { _AutoConfigActionCommandTime = value; }
        }

        private bool _SendUnlockRequest = false;
        [DBProp("SendUnlockRequest")]
        public bool SendUnlockRequest
        {
            get { return _SendUnlockRequest; }
            set
            {
                _SendUnlockRequest = value;
            }
        }

        /// <summary>
        /// Builds an 8-byte command: byte 0 holds a fixed leading value, bytes 1 to 4 the gateway
        /// ID, byte 5 a fixed 4, and bytes 6 and 7 the time.
        /// </summary>
        public static byte[] getAutoConfigCommand(long gatewayID, int time)
        {
            var data = new byte[8];

            data[0] = 0x74;
            // GetBytes on a long gives eight bytes and only the first four are copied; on a
            // little-endian machine these are the low 32 bits of the ID.
            Array.Copy(BitConverter.GetBytes(gatewayID), 0, data, 1, 4);
            data[5] = 4;
            // Convert.ToUInt16 throws OverflowException when time is negative or above 65535, so
            // the caller must keep it within that range.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(time)), 0, data, 6, 2);


            return data;
        }

        /// <summary>
        /// Compares the first 16 bytes of value with the current key. Bytes past the sixteenth are
        /// ignored, and any exception returns false.
        /// </summary>
        public bool EqualToSecurityKey(byte[] value)
        {
            try
            {
                // Null is treated as the default key and checked again with a fresh non-null
                // array, so the recursion ends after one step.
                if (value == null)
                    return EqualToSecurityKey(DefaultSecurityKey());

                // SecurityKey is read through its getter, which normalizes a missing or
                // wrong-length key first. An input shorter than 16 bytes throws here and the catch
                // turns that into false.
                for (int i = 0; i < 16; i++)
                    if (value[i] != SecurityKey[i])
                        return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes CurrentPower into a percentage through the gateway's PowerSource. It returns 101
        /// when there is no usable reading, no power source, or the conversion fails.
        /// </summary>
        public int Battery
        {
            get
            {
                // Readings of 5 or less, including the int.MinValue sentinel, skip decoding.
                // Reading PowerSource may trigger its lazy load here.
                if (CurrentPower > 5 && PowerSource != null)
                {
                    try
                    {
                        // The value must fit in 16 bits, otherwise ToUInt16 throws and the catch
                        // below logs it. The mask clears bit 15 before the value is treated as
                        // millivolts; for example, 35768 (0x8BB8) becomes 3000, which is passed as
                        // 3.0 volts.
                        int milliVolts = Convert.ToUInt16(CurrentPower) & 0x7fff;
                        return PowerSource.Percent(milliVolts.ToDouble() / 1000).ToInt();
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Gateway.Battery_get: GatewayID" + GatewayID);
                    }
                }

                return 101;
            }

        }

        /// <summary>
        /// Loads one gateway through the base class and enables change events on it, so later edits
        /// mark it dirty. A missing row gives null.
        /// </summary>
        public static Gateway Load(long ID)
        {
            var gateway = Load<Gateway>(ID);
            if (gateway != null)
                gateway.SuppressPropertyChangedEvent = false;
            return gateway;
        }

        /// <summary>
        /// Like Load, but for every stored gateway; each returned object has events enabled.
        /// </summary>
        public static List<Gateway> LoadAll()
        {
            var gateways = LoadAll<Gateway>();
            foreach (Gateway gateway in gateways)
                gateway.SuppressPropertyChangedEvent = false;
            return gateways;
        }

        /// <summary>
        /// Runs the sensor query and enables events on each result, because the base loader used
        /// inside LoadBySensorID leaves them suppressed.
        /// </summary>
        public static List<Gateway> LoadbySensorID(long sensorID)
        {
            var gateways = new LoadBySensorID(sensorID).Result;
            foreach (Gateway gateway in gateways)
                gateway.SuppressPropertyChangedEvent = false;
            return gateways;
        }

        /// <summary>
        /// Constructing the database method does all the work: the insert and then a full Save both
        /// run inside its constructor.
        /// </summary>
        public void ForceInsert()
        {
            new ForceInsertGateway(this);
        }

        /// <summary>
        /// Mark the gateway settings as "unchanged" or "clean" so that 
        /// working changes are tracked against this settings entry
        /// </summary>
        public void MarkClean(bool autoSave = false)
        {
            // Clearing the flag goes through the IsDirty setter, so subscribers see an IsDirty
            // change when events are on. Pass autoSave to persist the cleared state right away.
            IsDirty = false;

            if (autoSave)
                Save();
        }

        /// <summary>
        /// Clear the gateway from flagging that a bsn is needing to reset the network table
        /// </summary>
        public void ClearResetNetworkRequest()
        {
            // Clears the request on the device object and saves immediately, so the stored row
            // matches without a separate Save call.
            SendResetNetworkRequest = false;
            Save();
        }

        /// <summary>
        /// Inserts a row holding only the ID, name and type, with a separate statement body for SQL
        /// Server and for MySQL. The constructor runs the statement and then saves the full
        /// gateway.
        /// </summary>
        [DBMethod("Gateway_ForceInsert")]
        [DBMethodBody(DBMS.SqlServer,
@"
        INSERT INTO dbo.[Gateway] (GatewayID, Name, GatewayTypeID)
        VALUES (@GatewayID,@Name,@GatewayTypeID);
        ")]
        [DBMethodBody(DBMS.MySql, "INSERT INTO Gateway (GatewayID, Name, GatewayTypeID) values (@GatewayID,'@Name',@GatewayTypeID)")]
        internal class ForceInsertGateway : BaseDBMethod
        {
            [DBMethodParam("GatewayID", typeof(long))]
            public long GatewayID { get; private set; }

            [DBMethodParam("Name", typeof(String))]
            public String Name { get; private set; }

            [DBMethodParam("GatewayTypeID", typeof(long))]
            public long GatewayTypeID { get; private set; }

            /// <summary>
            /// The parameters are captured from the gateway before Execute. The type comes from
            /// GatewayType on MineGateway, not from the local GatewayTypeID field.
            /// </summary>
            public ForceInsertGateway(Gateway gateway)
            {
                GatewayID = gateway.GatewayID;
                Name = gateway.Name;
                GatewayTypeID = gateway.GatewayType.ToLong();

                // The insert runs first and the full Save of the same object follows, so the
                // remaining columns are written after the minimal row has been created.
                Execute();

                gateway.Save();
            }
        }

        /// <summary>
        /// Selects gateways by SensorID, skipping rows whose IsDeleted is 1. Only a MySQL statement
        /// body is declared here.
        /// </summary>
        [DBMethod("Gateway_LoadBySensorID")]
        [DBMethodBody(DBMS.MySql, "Select * from Gateway where SensorID = @SensorID AND (IsDeleted = 0 OR IsDeleted is null)")]
        internal class LoadBySensorID : BaseDBMethod
        {
            [DBMethodParam("SensorID", typeof(long))]
            public long SensorID { get; private set; }

            public List<Gateway> Result { get; private set; }

            public LoadBySensorID(long sensorID)
            {
                SensorID = sensorID;
                // The query runs when ToDataTable is called, and the rows are turned into Gateway
                // objects whose events are still suppressed; LoadbySensorID enables them
                // afterwards.
                Result = BaseDBObject.Load<Gateway>(ToDataTable());
            }
        }
    }
}
