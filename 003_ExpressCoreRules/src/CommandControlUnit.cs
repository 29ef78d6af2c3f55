/*
 * Turns a rule action into a control command for one sensor. It reads the action's numbered
 * parameters and maps them onto one of two output channels. It then builds a command frame, stores
 * it as an urgent pending command and hands it to the gateway server. Afterwards it prunes the
 * sensor's pending commands so only the newest one per channel remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Express_Core;
using Express_Core.Controllers;
using Express_Core.Models;
using Express_Core_Interfaces;
using static Express_Core_Interfaces.Interfaces;
using RedefineImpossible;

namespace Express_Core_Rules
{
    public class CommandControlUnit : IActionRule
    {
        /// <summary>
        /// Parameter IDs read here are 4 for the sensor id, 5 for the output channel, 6 for the
        /// toggle state and 7 for the timeout. A later duplicate ID overwrites an earlier one, and
        /// Convert.ToInt32 throws on a non-numeric value.
        /// </summary>
        public void ExecuteAction(MessageRuleResult result, long actionid)
        {
            List<RuleActionParameterValue> actionParams = RuleActionParameterValue.LoadAllByRuleActionID(actionid);

            long sensorId = -1;

            long OutputType = 0;

            // Stays -1 when parameter 6 is missing, and that -1 is then sent as the toggle state.
            long Toggle = -1;
            long Timeout = 0;

            int tog1state = 0;
            int tog2state = 0;
            ushort pul1time = 0;
            ushort pul2time = 0;

            int queueid = 0;

            if (actionParams.Count == 0) return;

            foreach (RuleActionParameterValue actionParam in actionParams)
            {
                if (actionParam.RuleActionParameterID == 4)
                {
                    sensorId = Convert.ToInt32(actionParam.Value);
                }
                if (actionParam.RuleActionParameterID == 5)
                {
                    OutputType = Convert.ToInt32(actionParam.Value);
                }
                if (actionParam.RuleActionParameterID == 6)
                {
                    Toggle = Convert.ToInt32(actionParam.Value);
                }
                if (actionParam.RuleActionParameterID == 7)
                {
                    Timeout = Convert.ToInt32(actionParam.Value);
                }
            }
            // Clamping keeps Timeout within 0..43200 so the later Convert.ToUInt16 cannot
            // overflow; for example 50000 becomes 43200 and -5 becomes 0.
            if(Timeout <0) Timeout = 0;
            if(Timeout > 43200) Timeout = 43200;

            // Only the selected channel gets the toggle and timeout while the other channel gets
            // zeros; any other output type returns before anything is queued.
            if (OutputType == 1)
            {
                tog1state = Convert.ToInt16(Toggle);
                tog2state = 0;
                pul1time = Convert.ToUInt16(Timeout);
                pul2time = 0;
            }
            else if (OutputType == 2)
            {
                tog1state = 0;
                tog2state = Convert.ToInt16(Toggle);
                pul1time = 0;
                pul2time = Convert.ToUInt16(Timeout);
            }
            else return;

            // The same queue id goes into both the frame and the stored record, which links the
            // two.
            queueid = SensorController.GetNextQueueID(sensorId);
            byte[] command = Monnit.Control_1Base.ControlFrame(sensorId, tog1state, tog2state, pul1time, pul2time, queueid);

            PendingCommand pendingcommand = new PendingCommand();
            pendingcommand.QueueID = queueid;
            pendingcommand.SerializedRecipientProperties = PendingCommand.CreateControlUnitSerializedRecipientProperties(tog1state, tog2state, pul1time, pul2time);
            pendingcommand.SensorID = sensorId;
            pendingcommand.CommandFrame = command;
            pendingcommand.IsUrgent = true;
            pendingcommand.Save();

            Sensor s = Sensor.Load(sensorId);
            GatewayServer.RegisterActionCommand(sensorId, command, true);
            s.Save();

            // Walking newest first, the first record whose fifth '|'-separated field is 1 or 2 is
            // kept, and every older record with the same value is deleted, so each channel keeps
            // only its latest command.
            List<PendingCommand> plist = PendingCommand.LoadBySensorID(sensorId).OrderByDescending(c => c.CreateDate).ToList();
            bool hasTog1 = false;
            bool hasTog2 = false;
            foreach (PendingCommand p in plist)
            {
                long t = Convert.ToInt32(p.SerializedRecipientProperties.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)[4]);
                if (t == 1)
                {
                    if (hasTog1)
                    {
                        p.Delete();
                    }
                    hasTog1 = true;
                }
                if (t == 2)
                {
                    if (hasTog2)
                    {
                        p.Delete();
                    }
                    hasTog2 = true;
                }
            }
        }
    }
}
