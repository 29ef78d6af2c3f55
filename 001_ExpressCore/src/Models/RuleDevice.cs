/*
 * Maps the RuleDevice table, which attaches a sensor or a gateway to a rule definition. It
 * provides loaders by each foreign key and helpers that turn a list of device strings into one
 * "|"-joined string and back. Create saves a row only when at least one of sensor or gateway is
 * given, and stores long.MinValue for the absent one.
 */
using RedefineImpossible;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Express_Core.Models
{
    [DBClass("RuleDevice")]
    public class RuleDevice : BaseDBObject
    {
        private long _RuleDeviceID = long.MinValue;
        [DBProp("RuleDeviceID", IsPrimaryKey = true)]
        public long RuleDeviceID
        {
            get => _RuleDeviceID;
            set => _RuleDeviceID = value;
        }

        private long _SensorID = long.MinValue;
        [DBProp("SensorID", AllowNull = false)]
        public long SensorID
        {
            get => _SensorID;
            set => _SensorID = value;
        }

        private long _GatewayID = long.MinValue;
        [DBProp("GatewayID", AllowNull = false)]
        public long GatewayID
        {
            get => _GatewayID;
            set => _GatewayID = value;
        }

        private long _RuleDefinitionID = long.MinValue;
        [DBProp("RuleDefinitionID", AllowNull = false)]
        public long RuleDefinitionID
        {
            get => _RuleDefinitionID;
            set => _RuleDefinitionID = value;
        }

        public static RuleDevice Load(long id)
        {
            return Load<RuleDevice>(id);
        }

        public static List<RuleDevice> LoadAll()
        {
            return LoadAll<RuleDevice>();
        }

        public static List<RuleDevice> LoadByRuleDefinitionID(long id)
        {
            return LoadByForeignKey<RuleDevice>("RuleDefinitionID", id);
        }
        public static List<RuleDevice> LoadBySensorID(long id)
        {
            return LoadByForeignKey<RuleDevice>("SensorID", id);
        }
        public static List<RuleDevice> LoadByGatewayID(long id)
        {
            return LoadByForeignKey<RuleDevice>("GatewayID", id);
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static RuleDevice Create(long ruledefinitionid, long? sensorid, long? gatewayid)
        {
            RuleDevice device = new RuleDevice();
            // Example: Create(7, 42, null) saves RuleDefinitionID 7, SensorID 42 and GatewayID
            // long.MinValue. Create(7, null, null) saves nothing and returns an instance whose
            // IDs, RuleDefinitionID included, are all still long.MinValue.
            if (sensorid != null || gatewayid != null)
            {
                device.RuleDefinitionID = ruledefinitionid;
                device.SensorID = sensorid != null ? (long)sensorid : long.MinValue;
                device.GatewayID = gatewayid != null ? (long)gatewayid : long.MinValue;
                device.Save();
            }
            return device;
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Delete(RuleDevice device)
        {
            device.Delete();
        }

        public static List<string> DecodeDeviceList(string list)
        {
            List<string> Devices = new List<string>();
            // Null or empty input gives an empty list, not a list holding a single empty string.
            if (!String.IsNullOrEmpty(list))
            {
                // StringSplitOptions.None keeps empty entries, so "a||b" gives ["a", "", "b"] and
                // "a|" gives ["a", ""].
                string[] DevicesArray = list.Split("|", StringSplitOptions.None);
                foreach (string Device in DevicesArray)
                {
                    Devices.Add(Device);
                }
            }
            return Devices;
        }

        /// <summary>
        /// Joins with "|": every item but the last is followed by a separator, so ["a","b","a"]
        /// gives "a|b|a".
        /// </summary>
        public static string EncodeDeviceList(List<string> list)
        {
            string Devices = string.Empty;
            int i = 0;
            // ++i counts the item just read, so the comparison fails only on the last item. An
            // empty list leaves the result "", and a null list throws in foreach.
            foreach (string Device in list)
            {
                if (++i < list.Count)
                {
                    Devices += Device + "|";
                }
                else
                {
                    Devices += Device;
                }
            }
            // A list holding one empty string also encodes to "", which DecodeDeviceList turns
            // into an empty list.
            return Devices;
        }
    }
}
