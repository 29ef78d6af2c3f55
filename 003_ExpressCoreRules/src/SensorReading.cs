/*
 * Evaluates a comparison rule against one reading in a sensor message. It reads the rule's
 * parameters and requires the rule's display to match the sensor's. It then picks one datum from
 * the message's raw data followed by its calculated data. That datum is compared with the trigger
 * value as a number, boolean or string, depending on the trigger type.
 */
using System;
using System.Collections.Generic;
using Express_Core;
using Express_Core.Models;
using Express_Core_Interfaces;
using static Express_Core_Interfaces.Interfaces;
using RedefineImpossible;

namespace Express_Core_Rules
{
    public class SensorReading : IMessageRule
    {
        /// <summary>
        /// Parameter IDs read here are 2 for the trigger value, 3 for the trigger type, 4 for the
        /// application, 5 for the display and 6 for the datum. The trigger type defaults to "=".
        /// </summary>
        public MessageRuleResult ProcessRule(SensorData message, long ruleid)
        {
            MessageRuleResult result = new MessageRuleResult();
            result.SensorMessage = message;
            result.TriggerDate = DateTime.UtcNow;
            result.DoTrigger = false;

            Sensor relevantsensor = Sensor.Load(message._SensorID);
            List<RuleParameterValue> ruleParams = RuleParameterValue.LoadAllByRuleDefinitionID(ruleid);
            string triggervalue = string.Empty;
            string triggertype = "=";
            // long.MinValue marks an unset parameter, as the checks below test: an unset datum
            // compares the first entry.
            long relevantApp = long.MinValue;
            long relevantDisplay = long.MinValue;
            long relevantDatum = long.MinValue;

            Monnit.Datum messagedatum = new Monnit.Datum();
            Application app = new Application();
            SensorDisplay sdis = new SensorDisplay();
            SensorDisplayDatum datum = new SensorDisplayDatum();
            foreach (RuleParameterValue ruleParam in ruleParams)
            {
                if (ruleParam.RuleParameterID == 2) { triggervalue = ruleParam.Value; }
                if (ruleParam.RuleParameterID == 3) { triggertype = ruleParam.Value; }
                if (ruleParam.RuleParameterID == 4) { relevantApp = ruleParam.Value.ToLong(); }
                if (ruleParam.RuleParameterID == 5) { relevantDisplay = ruleParam.Value.ToLong(); }
                if (ruleParam.RuleParameterID == 6) { relevantDatum = ruleParam.Value.ToLong(); }
            }

            // A rule without parameter 5 keeps long.MinValue here, so it fails this check for any
            // sensor whose display id is not long.MinValue.
            if (relevantsensor.SensorDisplayID != relevantDisplay)
            {
                throw new InvalidOperationException("Unable to evalutate rule, display selection of rule and sensor do not match.");
            }

            // Calculated entries are appended after the raw ones, so a datum's DataIndex can point
            // past the raw data into the calculated part; an index beyond both throws.
            List<Monnit.Datum> data = DataMessage.JsonDeStringify(message._Data);
            if (!String.IsNullOrEmpty(message._CalculatedData))
            {
                data.AddRange(DataMessage.JsonDeStringify(message._CalculatedData));
            }

            if (relevantApp != long.MinValue)
            {
                app = Application.Load(relevantApp);
            }
            if (relevantDisplay != long.MinValue)
            {
                sdis = SensorDisplay.Load(relevantDisplay);
            }
            if (relevantDatum != long.MinValue)
            {
                datum = SensorDisplayDatum.Load(relevantDatum);
                messagedatum = data[datum.DataIndex];
            }
            else
            {
                // With no datum parameter the first entry is used, which throws if the message
                // carries no data.
                messagedatum = data[0];
            }

            // Any trigger type other than ">", "<" or "=" returns the result with DoTrigger false
            // and Message left unset.
            if (triggertype == ">")
            {
                result.Message = "SensorID: " + message._SensorID + "  Reading:  " + messagedatum.Data + " is above the desired value (" + triggervalue + ")    Time: " + result.TriggerDate.ToLocalTime().ToShortDateString() + " " + result.TriggerDate.ToLocalTime().ToShortTimeString();
                // Both sides are parsed as numbers; for example a reading of "21.5" against "20"
                // triggers.
                result.DoTrigger = messagedatum.Data.ToDouble() > triggervalue.ToDouble();
            }
            else if (triggertype == "<")
            {
                result.Message = "SensorID: " + message._SensorID + "  Reading:  " + messagedatum.Data + " is below the desired value (" + triggervalue + ")    Time: " + result.TriggerDate.ToLocalTime().ToShortDateString() + " " + result.TriggerDate.ToLocalTime().ToShortTimeString();
                result.DoTrigger = messagedatum.Data.ToDouble() < triggervalue.ToDouble();
            }
            else if (triggertype == "=")
            {
                // When the display has a non-empty TranslationValue, both sides are compared as
                // booleans through ToBool. Otherwise the datum's text must equal the trigger value
                // exactly, so "20.0" does not match "20".
                if (sdis.TranslationValue != "")
                {
                    result.Message = "SensorID: " + message._SensorID + "  Reading:  " + messagedatum.Data + "   Time: " + result.TriggerDate.ToLocalTime().ToShortDateString() + " " + result.TriggerDate.ToLocalTime().ToShortTimeString();
                    result.DoTrigger = messagedatum.Data.ToBool() == triggervalue.ToBool();
                }
                else
                {
                    result.Message = "SensorID: " + message._SensorID + "  Reading:  " + messagedatum.Data + "   Time: " + result.TriggerDate.ToLocalTime().ToShortDateString() + " " + result.TriggerDate.ToLocalTime().ToShortTimeString();
                    result.DoTrigger = messagedatum.Data.ToString() == triggervalue;
                }
            }

            return result;
        }

    }
}
