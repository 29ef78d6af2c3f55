/*
 * Nests two rule contracts: a message rule maps SensorData to a MessageRuleResult, which an action
 * rule then takes.
 */
namespace Express_Core_Interfaces
{
    public class Interfaces
    {
        public interface IActionRule
        {
            void ExecuteAction(MessageRuleResult result, long actionid);
        }
        public interface IMessageRule
        {
            MessageRuleResult ProcessRule(SensorData message, long ruleid);
        }
    }
}
