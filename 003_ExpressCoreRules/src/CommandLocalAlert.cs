/*
 * Queues a local alert message for one sensor. It reads the action's parameters, takes a fresh
 * queue id and lets the attention builder turn the text into one or more frames. Each frame is
 * stored as an urgent pending command and registered with the gateway server. It then trims the
 * sensor's backlog of pending commands by queue-id group.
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
    public class CommandLocalAlert : IActionRule
    {
        /// <summary>
        /// Parameter IDs read here are 4 for the sensor id, 8 for red strobe, 9 for violet, 10 for
        /// beacon and 11 for the message text. For the flags any nonzero number means true and zero
        /// means false, and a non-numeric value throws.
        /// </summary>
        public void ExecuteAction(MessageRuleResult result, long actionid)
        {
            List<RuleActionParameterValue> actionParams = RuleActionParameterValue.LoadAllByRuleActionID(actionid);

            long sensorId = -1;

            string Message = string.Empty;
            int queueId = 0;
            bool repeat = true;
            bool redstrobe = false;
            bool violet = false;
            bool siren = false;
            bool beacon = false;
            DateTime dt = DateTime.UtcNow;

            if (actionParams.Count == 0) return;

            foreach (RuleActionParameterValue actionParam in actionParams)
            {
                if (actionParam.RuleActionParameterID == 4)
                {
                    sensorId = Convert.ToInt32(actionParam.Value);
                }
                if (actionParam.RuleActionParameterID == 8)
                {
                    redstrobe = Convert.ToBoolean(Convert.ToInt16(actionParam.Value));
                }
                if (actionParam.RuleActionParameterID == 9)
                {
                    violet = Convert.ToBoolean(Convert.ToInt16(actionParam.Value));
                }
                if (actionParam.RuleActionParameterID == 10)
                {
                    beacon = Convert.ToBoolean(Convert.ToInt16(actionParam.Value));
                }
                if (actionParam.RuleActionParameterID == 11)
                {
                    Message = actionParam.Value;
                }
            }

            queueId = SensorController.GetNextQueueID(sensorId);
            List<byte[]> commands = Monnit.AttentionBase.Message(sensorId, sensorId, "", queueId, repeat, redstrobe, violet, siren, beacon, dt, Message);
            // Starting from the new id means the frames just queued do not count as a change. With
            // ids newest first 30,30,29,...,19, group 19 reaches count 11 and is deleted, which
            // leaves the current group and ten older ones.
            long previousQueueID = queueId;
            int count = 0;
            foreach (byte[] command in commands)
            {
                PendingCommand pendingcommand = new PendingCommand();
                // All frames of one message share queueId, which lets the cleanup below treat them
                // as one group.
                pendingcommand.QueueID = queueId;
                pendingcommand.CommandFrame = command;
                pendingcommand.SensorID = sensorId;
                pendingcommand.SerializedRecipientProperties = PendingCommand.CreateLocalAlertSerializedRecipientProperties(redstrobe, violet, siren, beacon, "");
                pendingcommand.IsUrgent = true;
                pendingcommand.Save();

                // The sensor is loaded and saved again around each registration, once per frame.
                Sensor s = Sensor.Load(sensorId);
                GatewayServer.RegisterActionCommand(sensorId, command, true);
                s.Save();
            }
            // Walk newest first and count each change of queue id. After more than ten changes,
            // every older command is deleted, so the groups kept stay whole; each multi-frame
            // message counts as one group.
            List<PendingCommand> plist = PendingCommand.LoadBySensorID(sensorId).OrderByDescending(c => c.CreateDate).ToList();
            foreach (PendingCommand p in plist)
            {
                if (previousQueueID != p.QueueID)
                {
                    count++;
                }
                previousQueueID = p.QueueID;
                if (count > 10)
                {
                    p.Delete();
                }
            }
        }
    }
}
