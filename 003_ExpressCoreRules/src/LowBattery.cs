/*
 * Decides whether a sensor message reports a battery level at or below the rule's configured
 * threshold and builds the notification text for it.
 */
using System;
using System.Collections.Generic;
using Express_Core;
using Express_Core.Models;
using Express_Core_Interfaces;
using static Express_Core_Interfaces.Interfaces;
using RedefineImpossible;
using Newtonsoft.Json;

namespace Express_Core_Rules
{
    public class LowBattery : IMessageRule
    {
        public MessageRuleResult ProcessRule(SensorData message, long ruleid)
        {
            // The first and last characters of the calculated data are dropped before JSON
            // parsing. Null or too-short data throws, and a JSON null yields no result.
            MessageRuleResult.RawDataModel wd = JsonConvert.DeserializeObject<MessageRuleResult.RawDataModel>(message._CalculatedData.Substring(1, message._CalculatedData.Length - 2));
            if (wd == null) return null;

            MessageRuleResult result = new MessageRuleResult();
            result.SensorMessage = message;
            result.TriggerDate = DateTime.UtcNow;
            result.DoTrigger = false;

            List<RuleParameterValue> ruleParams = RuleParameterValue.LoadAllByRuleDefinitionID(ruleid);

            int lowlevel = 0;

            foreach (RuleParameterValue ruleParam in ruleParams)
            {
                if (ruleParam.RuleParameterID == 1) { lowlevel = ruleParam.Value.ToInt(); }
            }
            Sensor sensor = Sensor.Load(message._SensorID);

            result.Message = "SensorID: " + message._SensorID + "  Battery:  " + message._Battery + "   Time: " + result.TriggerDate.ToLocalTime().ToShortDateString() + ". The Battery voltage has fallen below triggered value.";
            // Parameter 1 defaults to 0, so without it only a battery of 0 or less triggers; with
            // a threshold of 30, a reading of 25 triggers and 31 does not.
            result.DoTrigger = message._Battery <= lowlevel;

            return result;
        }
    }
}
