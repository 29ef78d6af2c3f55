/*
 * Maps the RuleDefinition table, a named rule of a given RuleDefinitionType, and runs the cascade
 * that removes a rule together with everything attached to it. Create refuses duplicate names by
 * calling Find first. Delete clears RuleDevice rows, then RuleAction rows (each of which clears
 * its own parameter values), then RuleParameterValue rows, and only then the definition itself.
 */
using System.Collections.Generic;
using System.Linq;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleDefinition")]
    public class RuleDefinition : BaseDBObject
    {
        private long _RuleDefinitionID = long.MinValue;
        [DBProp("RuleDefinitionID", IsPrimaryKey = true)]
        public long RuleDefinitionID
        {
            get => _RuleDefinitionID;
            set => _RuleDefinitionID = value;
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

        public static RuleDefinition Load(long id)
        {
            return Load<RuleDefinition>(id);
        }

        public static List<RuleDefinition> LoadAll()
        {
            return LoadAll<RuleDefinition>();
        }

        public static RuleDefinition Find(string name)
        {
            // Loads every definition and compares names in memory with case-sensitive ==. No match
            // returns null, and among duplicates the first loaded row wins.
            List<RuleDefinition> definitions = LoadAll();
            RuleDefinition rule = definitions.Where(r => r.Name == name).FirstOrDefault();
            return rule;
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static RuleDefinition Create(long ruledefinitiontypeid, string name)
        {
            RuleDefinition rule = Find(name);
            if (rule is null)
            {
                rule = new RuleDefinition();
                rule.RuleDefinitionTypeID = ruledefinitiontypeid;
                rule.Name = name;
                rule.Save();
                return rule;
            }
            // A taken name saves nothing and returns a new unsaved instance whose RuleDefinitionID
            // remains long.MinValue; the existing rule is not returned.
            return new RuleDefinition();
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Delete(RuleDefinition rule)
        {
            // Children are deleted before the definition, so no device, action or parameter value
            // row keeps a RuleDefinitionID that no longer exists.
            List<RuleDevice> devices = RuleDevice.LoadByRuleDefinitionID(rule.RuleDefinitionID);
            if (devices.Count > 0)
            {
                foreach (RuleDevice device in devices)
                {
                    RuleDevice.Delete(device);
                }
            }
            List<RuleAction> actions = RuleAction.LoadByRuleDefinitionID(rule.RuleDefinitionID);
            if (actions.Count > 0)
            {
                foreach (RuleAction action in actions)
                {
                    // RuleAction.Delete removes the action's RuleActionParameterValue rows before
                    // the action, so the cascade reaches two levels down.
                    RuleAction.Delete(action);
                }
            }
            List<RuleParameterValue> parameters = RuleParameterValue.LoadAllByRuleDefinitionID(rule.RuleDefinitionID);
            if (parameters.Count > 0)
            {
                foreach (RuleParameterValue param in parameters)
                {
                    RuleParameterValue.Delete(param);
                }
            }
            rule.Delete();
        }
    }
}
