/*
 * Maps the RuleParameterValue table, which holds the string value a rule definition supplies for
 * one RuleParameter. Rows are created and deleted one at a time. RuleDefinition.Delete calls
 * LoadAllByRuleDefinitionID and Delete to clear a definition's values before it removes the
 * definition.
 */
using RedefineImpossible;
using System;
using System.Collections.Generic;
using System.Threading.Channels;

namespace Express_Core.Models
{
    [DBClass("RuleParameterValue")]
    public class RuleParameterValue : BaseDBObject
    {
        private long _RuleParameterValueID = long.MinValue;
        [DBProp("RuleParameterValueID", IsPrimaryKey = true)]
        public long RuleParameterValueID
        {
            get => _RuleParameterValueID;
            set => _RuleParameterValueID = value;
        }

        private long _RuleParameterID = long.MinValue;
        [DBProp("RuleParameterID", AllowNull = false)]
        public long RuleParameterID
        {
            get => _RuleParameterID;
            set => _RuleParameterID = value;
        }

        /// <summary>
        /// The foreign key that ties the value to its RuleDefinition; it stays long.MinValue until
        /// assigned.
        /// </summary>
        private long _RuleDefinitionID = long.MinValue;
        [DBProp("RuleDefinitionID", AllowNull = false)]
        public long RuleDefinitionID
        {
            get => _RuleDefinitionID;
            set => _RuleDefinitionID = value;
        }

        private string _Value = string.Empty;
        [DBProp("Value", MaxLength = 8000)]
        public string Value
        {
            get { return _Value; }
            set
            {
                // Null becomes an empty string, so Value is never null when saved.
                if (value is null)
                {
                    _Value = string.Empty;
                    return;
                }
                _Value = value;
            }
        }
        public static RuleParameterValue Load(long id)
        {
            return Load<RuleParameterValue>(id);
        }

        public static List<RuleParameterValue> LoadAll()
        {
            return LoadAll<RuleParameterValue>();
        }

        public static List<RuleParameterValue> LoadAllByRuleDefinitionID(long id)
        {
            return LoadByForeignKey<RuleParameterValue>("RuleDefinitionID", id);
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Create(long ruleparameterid, long ruledefinitionid, string value)
        {
            // Each call adds a new row; an existing value for the same parameter and definition is
            // neither checked nor replaced.
            RuleParameterValue parameter = new RuleParameterValue();
            parameter.RuleParameterID = ruleparameterid;
            parameter.RuleDefinitionID = ruledefinitionid;
            parameter.Value = value;
            parameter.Save();
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Delete(RuleParameterValue parameter)
        {
            // The catch rethrows with a bare throw, so an exception from Delete reaches the caller
            // unchanged with its original stack trace, just as if there were no try.
            try
            {
                parameter.Delete();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
