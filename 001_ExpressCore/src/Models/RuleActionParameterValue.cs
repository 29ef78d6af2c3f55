/*
 * Maps the RuleActionParameterValue table, which holds the string value a given RuleAction
 * supplies for one RuleActionParameter. Rows are created and deleted one at a time.
 * RuleAction.Delete uses LoadAllByRuleActionID and Delete to clear an action's values before it
 * removes the action.
 */
using RedefineImpossible;
using System.Collections.Generic;

namespace Express_Core.Models
{
    [DBClass("RuleActionParameterValue")]
    public class RuleActionParameterValue : BaseDBObject
    {
        private long _RuleActionParameterValueID = long.MinValue;
        [DBProp("RuleActionParameterValueID", IsPrimaryKey = true)]
        public long RuleActionParameterValueID
        {
            get => _RuleActionParameterValueID;
            set => _RuleActionParameterValueID = value;
        }

        private long _RuleActionParameterID = long.MinValue;
        [DBProp("RuleActionParameterID", AllowNull = false)]
        public long RuleActionParameterID
        {
            get => _RuleActionParameterID;
            set => _RuleActionParameterID = value;
        }

        private long _RuleActionID = long.MinValue;
        [DBProp("RuleActionID", AllowNull = false)]
        public long RuleActionID
        {
            get => _RuleActionID;
            set => _RuleActionID = value;
        }

        private string _Value = string.Empty;
        [DBProp("Value", MaxLength = 8000)]
        public string Value
        {
            get { return _Value; }
            set
            {
                // Value is never null: a null assignment becomes an empty string, so a saved value
                // of "" cannot be told apart from one that was set to null.
                if (value is null)
                {
                    _Value = string.Empty;
                    return;
                }
                _Value = value;
            }
        }

        public static RuleActionParameterValue Load(long id)
        {
            return Load<RuleActionParameterValue>(id);
        }

        public static List<RuleActionParameterValue> LoadAll()
        {
            return LoadAll<RuleActionParameterValue>();
        }

        public static List<RuleActionParameterValue> LoadAllByRuleActionID(long id)
        {
            return LoadByForeignKey<RuleActionParameterValue>("RuleActionID", id);
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Create(long ruleactionparameterid, long ruleactionid, string value)
        {
            // No existing value for the same parameter and action is looked up, so repeated calls
            // add further rows instead of replacing one.
            RuleActionParameterValue parameter = new RuleActionParameterValue();
            parameter.RuleActionParameterID = ruleactionparameterid;
            parameter.RuleActionID = ruleactionid;
            parameter.Value = value;
            parameter.Save();
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Delete(RuleActionParameterValue parameter)
        {
            // Removes only this row; the parameter and the action it refers to are left in place.
            parameter.Delete();
        }
    }
}
