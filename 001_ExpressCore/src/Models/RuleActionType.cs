/*
 * Maps the RuleActionType table, whose rows name an action and carry Class and Dll strings, and
 * shapes the list offered to callers according to the sensors present. LoadAll hides each action
 * type that needs a kind of sensor of which the database holds none. Load by ID returns any type
 * without this filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleActionType")]
    public class RuleActionType : BaseDBObject
    {
        private long _RuleActionTypeID = long.MinValue;
        [DBProp("RuleActionTypeID", IsPrimaryKey = true)]
        public long RuleActionTypeID
        {
            get => _RuleActionTypeID;
            set => _RuleActionTypeID = value;
        }

        private string _Name = string.Empty;
        [DBProp("Name", MaxLength = 225)]
        public string Name
        {
            get { return _Name; }
            set
            {
                if (value is null)
                {
                    _Name = string.Empty;
                    return;
                }
                _Name = value;
            }
        }

        private string _Description = string.Empty;
        [DBProp("Description", MaxLength = 225)]
        public string Description
        {
            get { return _Description; }
            set
            {
                if (value is null)
                {
                    _Description = string.Empty;
                    return;
                }
                _Description = value;
            }
        }

        private string _Class = string.Empty;
        [DBProp("Class", MaxLength = 225)]
        public string Class
        {
            get { return _Class; }
            set
            {
                if (value is null)
                {
                    _Class = string.Empty;
                    return;
                }
                _Class = value;
            }
        }

        private string _Dll = string.Empty;
        [DBProp("Dll", MaxLength = 225)]
        public string Dll
        {
            get { return _Dll; }
            set
            {
                if (value is null)
                {
                    _Dll = string.Empty;
                    return;
                }
                _Dll = value;
            }
        }

        public static RuleActionType Load(long id)
        {
            return Load<RuleActionType>(id);
        }

        public static List<RuleActionType> LoadAll()
        {
            // Starts from every row; the removals below change only this in-memory list, never the
            // table.
            List<RuleActionType> actiontypes = LoadAll<RuleActionType>();

            // Every sensor row is read on each call, only to test for two ApplicationID values.
            List<Sensor> sensors = LoadAll<Sensor>();

            bool hascontrol = sensors.Where(c => c.ApplicationID == 12L).Count() > 0; //Control
            bool haslocalalert = sensors.Where(c => c.ApplicationID == 13L).Count() > 0; //Local Alert

            // Example: sensors with ApplicationID 12 and 5 leave hascontrol true and haslocalalert
            // false, so only the CommandLocalAlert type is dropped.
            if (!hascontrol)
            {
                // Class is matched by exact, case-sensitive comparison and only the first match is
                // removed. If no type matches, FirstOrDefault yields null and List.Remove(null)
                // just returns false.
                RuleActionType acttype = actiontypes.Where(c => c.Class == "CommandControlUnit").FirstOrDefault();
                actiontypes.Remove(acttype);
            }
            if (!haslocalalert)
            {
                RuleActionType acttype = actiontypes.Where(c => c.Class == "CommandLocalAlert").FirstOrDefault();
                actiontypes.Remove(acttype);
            }
            return actiontypes;
        }
    }
}
