/*
 * Runs sensor messages through configured rules and their actions, loading both the rule types and
 * the action types by reflection from DLL files. For each message, ProcessRule loads the sensor's
 * rule links and resolves each rule's IMessageRule through FindIMessageRule. When the result asks
 * to trigger, it resolves and executes each action through FindIActionRule, then saves the result.
 * Both finders look for their DLL under the ExecutionPath config value and share one static
 * assembly cache, so each file is read once per process. DataMessageToSensorData converts a stored
 * message into the SensorData shape that rules receive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Express_Core.Models;

namespace Express_Core
{
    public class RulesEngine
    {
        /// <summary>
        /// The cache is keyed by the full combined file path and shared by both finders and all
        /// threads. No entry is ever removed, so a DLL that changes on disk is not reloaded until
        /// the process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Assembly> Libraries = new ConcurrentDictionary<string, Assembly>();
        /// <summary>
        /// Messages are handled in list order, and rules in the order LoadBySensorID returns them.
        /// A failure on one rule is logged and does not stop the rest.
        /// </summary>
        public static void ProcessRule(List<Express_Core_Interfaces.SensorData> list)
        {
            foreach (Express_Core_Interfaces.SensorData message in list)
            {
                //find rule
                List<RuleDevice> ruleList = RuleDevice.LoadBySensorID(message._SensorID);
                foreach (RuleDevice rule in ruleList)
                {
                    // A failure while loading the rule type is logged and only this rule is skipped.
                    Express_Core_Interfaces.Interfaces.IMessageRule IMR = null;
                    try
                    {
                        IMR = FindIMessageRule(message, rule.RuleDefinitionID);
                    }
                    catch (Exception ex)
                    {
                        ex.Log("RulesEngine.ProcessRule ");
                    }
                    // IMR is null when the DLL file is missing, when no type matches, or when
                    // loading threw. Only the last of these cases was logged.
                    if (IMR != null)
                    {                       
                        try
                        {                            
                            Express_Core_Interfaces.MessageRuleResult result = IMR.ProcessRule(message, rule.RuleDefinitionID);
                            // Actions run only for a non-null result whose DoTrigger is true;
                            // otherwise nothing is executed or saved.
                            if(result != null && result.DoTrigger == true)
                            {
                                List<RuleAction> actionList = RuleAction.LoadByRuleDefinitionID(rule.RuleDefinitionID);
                                foreach(RuleAction action in actionList)
                                {
                                    // An action whose type cannot be found is skipped. An
                                    // exception from finding or executing an action aborts the
                                    // remaining actions and the Save below for this rule.
                                    Express_Core_Interfaces.Interfaces.IActionRule IAR = FindIActionRule(result, action.RuleActionID);
                                    if(IAR != null)
                                        IAR.ExecuteAction(result, action.RuleActionID);
                                }
                                result.Save();
                            }                            
                        }
                        catch(InvalidOperationException ex)
                        {
                            // An InvalidOperationException thrown by the rule, an action or Save
                            // calls Delete on this sensor's rule link. Any other exception is only
                            // logged.
                            rule.Delete();
                            ex.Log("RulesEngine.ProcessRule Device Removed from Rule: ");
                        }
                        catch (Exception ex)
                        {
                            ex.Log("RulesEngine.ProcessRule ");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Resolves the rule definition to its type record, which names the DLL and the class.
        /// Returns null if that file is absent under ExecutionPath or if no matching type
        /// implements IMessageRule.
        /// </summary>
        public static Express_Core_Interfaces.Interfaces.IMessageRule FindIMessageRule(Express_Core_Interfaces.SensorData message, long ruleid)
        {
            try
            {
                RuleDefinition rd = RuleDefinition.Load(ruleid);
                RuleDefinitionType rdt = RuleDefinitionType.Load(rd.RuleDefinitionTypeID);
                string dll = rdt.Dll;
                string className = rdt.Class;

                string path = ConfigData.FindValue("ExecutionPath");
                string file = Path.Combine(path, dll);
                if (File.Exists(file))
                {
                    // Loading from bytes leaves the file unlocked on disk; each file is loaded
                    // once and kept.
                    var dllAss = Libraries.GetOrAdd(file, f => Assembly.Load(File.ReadAllBytes(f)));

                    Type[] assTypes = dllAss.GetTypes();

                    foreach (Type t in assTypes)
                    {
                        // Names are compared case-insensitively by lower-casing both, using only
                        // the simple type name. Each name match is instantiated before the
                        // interface check, so a same-named type that is not a rule is created and
                        // then discarded. A matching type without a parameterless constructor
                        // throws here.
                        if (t.Name.ToLower() == className.ToLower())
                        {
                            var instance = Activator.CreateInstance(t);
                            if (instance is Express_Core_Interfaces.Interfaces.IMessageRule)
                                return instance as Express_Core_Interfaces.Interfaces.IMessageRule;
                        }
                    }
                    return null;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing record or a load error, is rethrown as a plain
                // Exception whose message is the original's full text. ProcessRule then catches
                // and logs it.
                throw new Exception(ex.ToString());
            }
        }
        /// <summary>
        /// Performs the same lookup as FindIMessageRule, but starts from the action record and its
        /// action type and returns the first name match that implements IActionRule. The result
        /// argument is not used.
        /// </summary>
        public static Express_Core_Interfaces.Interfaces.IActionRule FindIActionRule(Express_Core_Interfaces.MessageRuleResult result, long actionid)
        {
            try
            {
                RuleAction ra = RuleAction.Load(actionid);
                RuleActionType rat = RuleActionType.Load(ra.RuleActionTypeID);

                string dll = rat.Dll;
                string className = rat.Class;
                string path = ConfigData.FindValue("ExecutionPath");
                string file = Path.Combine(path, dll);
                Console.WriteLine(file);
                if (File.Exists(file))
                {
                    var dllAss = Libraries.GetOrAdd(file, f => Assembly.Load(File.ReadAllBytes(f)));

                    Type[] assTypes = dllAss.GetTypes();

                    foreach (Type t in assTypes)
                    {
                        if (t.Name.ToLower() == className.ToLower())
                        {
                            var instance = Activator.CreateInstance(t);
                            if (instance is Express_Core_Interfaces.Interfaces.IActionRule)
                                return instance as Express_Core_Interfaces.Interfaces.IActionRule;
                        }
                    }
                    return null;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }
        /// <summary>
        /// Copies each field one to one into a new SensorData, with no conversion or validation.
        /// </summary>
        public static Express_Core_Interfaces.SensorData DataMessageToSensorData(DataMessage message)
        {
            Express_Core_Interfaces.SensorData sensorData = new Express_Core_Interfaces.SensorData();
            sensorData._DataMessageGUID = message.DataMessageGUID;
            sensorData._SensorID = message.SensorID;
            sensorData._MessageDate = message.MessageDate;
            sensorData._InsertDate = message.InsertDate;
            sensorData._State = message.State;
            sensorData._SignalStrength = message.SignalStrength;
            sensorData._LinkQuality = message.LinkQuality;
            sensorData._Battery = message.Battery;
            sensorData._Data = message.Data;
            sensorData._SensorDisplayID = message.SensorDisplayID;
            sensorData._CalculatedData = message.CalculatedData;
            sensorData._Voltage = message.Voltage;
            sensorData._MeetsNotificationRequirement = message.MeetsNotificationRequirement;
            sensorData._GatewayID = message.GatewayID;
            sensorData._HasNote = message.HasNote;
            sensorData._ApplicationID = message.ApplicationID;

            return sensorData;
        }
    }
}
