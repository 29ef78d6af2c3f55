/*
 * Maps the RuleActionParameterType lookup table, which holds a key and a name, with static loaders
 * for one row by primary key or for all rows. RuleActionParameter refers to it through
 * RuleActionParameterTypeID.
 */
using System.Collections.Generic;
using System.Threading.Channels;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleActionParameterType")]
    public class RuleActionParameterType : BaseDBObject
    {
        private long _RuleActionParameterTypeID = long.MinValue;
        [DBProp("RuleActionParameterTypeID", IsPrimaryKey = true)]
        public long RuleActionParameterTypeID
        {
            get => _RuleActionParameterTypeID;
            set => _RuleActionParameterTypeID = value;
        }

        private string _Name = string.Empty;
        [DBProp("Name", MaxLength = 225)]
        public string Name
        {
            get { return _Name; }
            set
            {
                // Null is stored as an empty string, so after a null assignment Name reads back as
                // "" rather than null.
                if (value is null)
                {
                    _Name = string.Empty;
                    return;
                }
                _Name = value;
            }
        }

        public static RuleActionParameterType Load(long id)
        {
            return Load<RuleActionParameterType>(id);
        }

        public static List<RuleActionParameterType> LoadAll()
        {
            return LoadAll<RuleActionParameterType>();
        }
    }
}
