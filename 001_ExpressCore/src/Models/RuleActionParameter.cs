/*
 * Maps the RuleActionParameter table, which names a parameter of a given parameter type for a
 * given rule action type. It offers static loaders, a name lookup and an unconditional create.
 * Unlike RuleAction.Find, the lookup here searches a list the caller has already loaded instead of
 * reading the table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleActionParameter")]
    public class RuleActionParameter : BaseDBObject
    {
        private long _RuleActionParameterID = long.MinValue;
        [DBProp("RuleActionParameterID", IsPrimaryKey = true)]
        public long RuleActionParameterID
        {
            get => _RuleActionParameterID;
            set => _RuleActionParameterID = value;
        }

        private long _RuleActionParameterTypeID = long.MinValue;
        [DBProp("RuleActionParameterTypeID", AllowNull = false)]
        public long RuleActionParameterTypeID
        {
            get => _RuleActionParameterTypeID;
            set => _RuleActionParameterTypeID = value;
        }

        private long _RuleActionTypeID = long.MinValue;
        [DBProp("RuleActionTypeID", AllowNull = false)]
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

        public static RuleActionParameter Load(long id)
        {
            return Load<RuleActionParameter>(id);
        }

        public static List<RuleActionParameter> LoadAll()
        {
            return LoadAll<RuleActionParameter>();
        }

        public static List<RuleActionParameter> LoadAllByRuleActionTypeID(long id)
        {
            return LoadByForeignKey<RuleActionParameter>("RuleActionTypeID", id);
        }

        public static RuleActionParameter Find(string name, List<RuleActionParameter> parameters)
        {
            // Searches only the list passed in, with no database read. No match gives null,
            // duplicates give the first in list order, and a null list makes Where throw
            // ArgumentNullException.
            RuleActionParameter parameter = parameters.Where(p => p.Name == name).FirstOrDefault();
            return parameter;
        }

        public static void Create(long ruleactionparametertypeid, long ruleactiontypeid, string name)
        {
            // Saves every time with no name check, so calling it twice with the same arguments
            // stores two rows. The new object is not returned, so the caller has no access to its
            // key.
            RuleActionParameter parameter = new RuleActionParameter();
            parameter.RuleActionParameterTypeID  = ruleactionparametertypeid;
            parameter.RuleActionTypeID = ruleactiontypeid;
            parameter.Name = name;
            parameter.Save();
        }
    }
}
