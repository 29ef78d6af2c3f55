/*
 * Maps the RuleAction table, which ties an action type to a rule definition under a name, and
 * offers static loaders, a name lookup, creation and deletion through BaseDBObject. Create calls
 * Find before saving, so this path never stores a second action with the same name. Delete removes
 * each RuleActionParameterValue owned by the action before the action row. The nested query class
 * selects rows by RuleDefinitionID with raw MySQL SQL.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("RuleAction")]
    public class RuleAction : BaseDBObject
    {
        private long _RuleActionID = long.MinValue;
        [DBProp("RuleActionID", IsPrimaryKey = true)]
        public long RuleActionID
        {
            get => _RuleActionID;
            set => _RuleActionID = value;
        }

        private long _RuleActionTypeID = long.MinValue;
        [DBProp("RuleActionTypeID", AllowNull = false)]
        public long RuleActionTypeID
        {
            get => _RuleActionTypeID;
            set => _RuleActionTypeID = value;
        }

        private long _RuleDefinitionID = long.MinValue;
        [DBProp("RuleDefinitionID", AllowNull = false)]
        public long RuleDefinitionID
        {
            get => _RuleDefinitionID;
            set => _RuleDefinitionID = value;
        }

        private string _Name = string.Empty;
        [DBProp("Name", MaxLength = 225)]
        public string Name
        {
            get { return _Name; }
            set
            {
                // A null name is stored as an empty string, so Name is never null and the == test
                // in Find never meets null on the stored side.
                if (value is null)
                {
                    _Name = string.Empty;
                    return;
                }
                _Name = value;
            }
        }

        public static RuleAction Load(long id)
        {
            return Load<RuleAction>(id);
        }

        public static List<RuleAction> LoadAll()
        {
            return LoadAll<RuleAction>();
        }

        public static List<RuleAction> LoadByRuleDefinitionID(long ID)
        {
            return LoadByForeignKey<RuleAction>("RuleDefinitionID", ID);
        }

        public static RuleAction Find(string name)
        {
            // Reads every RuleAction row and filters in memory with case-sensitive ==. With
            // duplicate names the first row in load order wins, and no match gives null.
            List<RuleAction> actions = LoadAll();
            RuleAction action = actions.Where(a => a.Name == name).FirstOrDefault();
            return action;
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static RuleAction Create(long id, long ruleid, string name)
        {
            RuleAction action = Find(name);
            if (action is null)
            {
                action = new RuleAction();
                action.RuleActionTypeID = id;
                action.RuleDefinitionID = ruleid;
                action.Name = name;
                action.Save();
                return action;
            }
            // When the name is taken, nothing is saved and a fresh instance is returned whose
            // RuleActionID is still long.MinValue. A caller can test that value to tell this case
            // from a successful create.
            return new RuleAction();
        }
        [Microsoft.AspNetCore.Authorization.Authorize]
        public static void Delete(RuleAction action)
        {
            // Each parameter value is deleted before the action, so no RuleActionParameterValue
            // row is left pointing at a removed RuleActionID.
            List<RuleActionParameterValue> parameters = RuleActionParameterValue.LoadAllByRuleActionID(action.RuleActionID);
            if (parameters.Count > 0)
            {
                foreach (RuleActionParameterValue value in parameters)
                {
                    RuleActionParameterValue.Delete(value);
                }
            }
            action.Delete();
        }

        [DBMethodBody(DBMS.MySQL, @"
SELECT
  * 
FROM RuleAction 
WHERE RuleDefinitionID  = @RuleDefinitionID")]
        internal class RuleAction_LoadByRuleDefinitionID : BaseDBMethod
        {
            [DBMethodParam("RuleDefinitionID", typeof(long))]
            public long RuleDefinitionID { get; private set; }
            public List<RuleAction> Result { get; private set; }

            public RuleAction_LoadByRuleDefinitionID(long ruleDefinitionID)
            {
                RuleDefinitionID = ruleDefinitionID;
                Result = Load<RuleAction>(ToDataTable());
            }
        }
    }
}
