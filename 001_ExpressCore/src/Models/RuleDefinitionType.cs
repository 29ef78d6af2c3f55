/*
 * Maps the RuleDefinitionType table, which holds a name, a description, and Class and Dll strings
 * for each kind of rule definition, with loaders for one row or for all rows. RuleDefinition
 * points to it through RuleDefinitionTypeID. RuleParameter uses its own RuleDefinitionTypeID, so
 * each type has its own set of parameter rows.
 */
using System.Collections.Generic;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleDefinitionType")]
    public class RuleDefinitionType : BaseDBObject
    {
        private long _RuleDefinitionTypeID = long.MinValue;
        [DBProp("RuleDefinitionTypeID", IsPrimaryKey = true)]
        public long RuleDefinitionTypeID
        {
            get => _RuleDefinitionTypeID;
            set => _RuleDefinitionTypeID = value;
        }

        private string _Name = string.Empty;
        [DBProp("Name", MaxLength = 225)]
        public string Name
        {
            get { return _Name; }
            set
            {
                // Every string property here, like this one, turns null into an empty string, so
                // Name, Description, Class and Dll never read back null.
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

        public static RuleDefinitionType Load(long id)
        {
            return Load<RuleDefinitionType>(id);
        }

        public static List<RuleDefinitionType> LoadAll()
        {
            // Returns every row with no filtering, unlike RuleActionType.LoadAll, which drops
            // types according to the sensors present.
            var definitiontypes = LoadAll<RuleDefinitionType>();
            return definitiontypes;
        }
    }
}
