/*
 * Maps the RuleParameterType lookup table of named parameter types, with loaders for one row by
 * key or for all rows. RuleParameter refers to it through RuleParameterTypeID.
 */
using System.Collections.Generic;
using System.Threading.Channels;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleParameterType")]
    public class RuleParameterType : BaseDBObject
    {
        /// <summary>
        /// long.MinValue marks a key that has not been assigned.
        /// </summary>
        private long _RuleParameterTypeID = long.MinValue;
        [DBProp("RuleParameterTypeID", IsPrimaryKey = true)]
        public long RuleParameterTypeID
        {
            get => _RuleParameterTypeID;
            set => _RuleParameterTypeID = value;
        }

        private string _Name = string.Empty;
        [DBProp("Name", MaxLength = 225)]
        public string Name
        {
            get { return _Name; }
            set
            {
                // A null name is kept as an empty string, so Name is never null.
                if (value is null)
                {
                    _Name = string.Empty;
                    return;
                }
                _Name = value;
            }
        }

        public static RuleParameterType Load(long id)
        {
            return Load<RuleParameterType>(id);
        }

        public static List<RuleParameterType> LoadAll()
        {
            return LoadAll<RuleParameterType>();
        }
    }
}
