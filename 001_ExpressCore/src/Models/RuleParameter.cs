/*
 * Maps the RuleParameter table, which names a parameter of a given RuleParameterType that rule
 * definitions of a given RuleDefinitionType take. It offers loaders, a name lookup over a list the
 * caller supplies, and a create that saves without any check.
 */
using RedefineImpossible;
using System.Collections.Generic;
using System.Linq;

namespace Express_Core.Models
{
    [DBClass("RuleParameter")]
    public class RuleParameter : BaseDBObject
    {
        private long _RuleParameterID = long.MinValue;
        [DBProp("RuleParameterID", IsPrimaryKey = true)]
        public long RuleParameterID
        {
            get => _RuleParameterID;
            set => _RuleParameterID = value;
        }

        private long _RuleParameterTypeID = long.MinValue;
        [DBProp("RuleParameterTypeID", AllowNull = false)]
        public long RuleParameterTypeID
        {
            get => _RuleParameterTypeID;
            set => _RuleParameterTypeID = value;
        }
        
        private long _RuleDefinitionTypeID = long.MinValue;
        [DBProp("RuleDefinitionTypeID", AllowNull = false)]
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
                if (value is null)
                {
                    _Name = string.Empty;
                    return;
                }
                _Name = value;
            }
        }
        public static RuleParameter Load(long id)
        {
            return Load<RuleParameter>(id);
        }

        public static List<RuleParameter> LoadAll()
        {
            return LoadAll<RuleParameter>();
        }

        /// <summary>
        /// Lists the parameters of one definition type, matched on the RuleDefinitionTypeID column.
        /// </summary>
        public static List<RuleParameter> LoadAllByRuleDefinitionTypeID(long id)
        {
            return LoadByForeignKey<RuleParameter>("RuleDefinitionTypeID", id);
        }

        public static RuleParameter Find(string name, List<RuleParameter> parameters)
        {
            // There is no database read here: only the given list is searched. Null comes back
            // when no name matches, and among duplicates the first match in list order wins.
            RuleParameter parameter = parameters.Where(p => p.Name == name).FirstOrDefault();
            return parameter;
        }

        public static void Create(long ruleparametertypeid, long ruledefinitiontypeid, string name)
        {
            // No duplicate check is made, so the same name and types can be stored more than once.
            // Nothing is returned, so the caller never sees the new row's key.
            RuleParameter parameter = new RuleParameter();
            parameter.RuleParameterTypeID = ruleparametertypeid;
            parameter.RuleDefinitionTypeID = ruledefinitiontypeid;
            parameter.Name = name;
            parameter.Save();
        }
    }
}
