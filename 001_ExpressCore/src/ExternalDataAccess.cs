/*
 * Answers the Mine server's gateway and sensor lookups by loading stored Gateway and Sensor
 * records and returning their Mine objects. Sensor lookups first copy the frame of each pending
 * command into the Mine sensor's command list, and flag the sensor urgent if any of those commands
 * is urgent. The single-item lookups log any exception and return null, so the caller must handle
 * null.
 */
using Express_Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Express_Core
{
    public class ExternalDataAccess : Monnit.Mine.IDataAccess
    {
        public Monnit.Mine.Gateway FindGateway(uint gatewayID)
        {
            try
            {
                var gateway = Gateway.Load(gatewayID);

                return gateway.MineGateway;

            }
            catch (Exception ex)
            {
                ex.Log("ExternalDataAccess.FindGateway failed | GatewayID: " + gatewayID);
            }

            return null;
        }

        public Monnit.Mine.Gateway FindGatewayBySensorID(uint sensorID)
        {
            try
            {
                // Only the first gateway returned for the sensor is used. Any exception in this
                // block is logged and null is returned.
                var gateway = Gateway.LoadbySensorID(sensorID).FirstOrDefault();

                return gateway.MineGateway;

            }
            catch (Exception ex)
            {
                ex.Log("ExternalDataAccess.FindGatewayBySensorID failed | SensorID: " + sensorID);
            }

            return null;
        }

        public Monnit.Mine.Sensor FindSensor(uint sensorID)
        {
            try
            {
                var sensor = Sensor.Load(sensorID);

                // Frames are added to whatever commands the Mine sensor already holds; nothing is
                // removed here.
                var pendingCommands = PendingCommand.LoadBySensorID(sensorID);

                foreach (var cmd in pendingCommands)
                {
                    sensor.MineSensor.ActionControlCommands.Add(cmd.CommandFrame);

                    // Urgency only moves from false to true here. One urgent command among several
                    // is enough, and the flag is never reset in this loop.
                    if (cmd.IsUrgent)
                    {
                        sensor.MineSensor.ActionControlCommandIsUrgent = true;
                    }
                }

                return sensor.MineSensor;

            }
            catch (Exception ex)
            {
                ex.Log("ExternalDataAccess.FindSensor failed | SensorID: " + sensorID);
            }

            return null;
        }

        public List<Monnit.Mine.Sensor> FindSensorsByGateway(uint gatewayID)
        {
            // This method has no try/catch, so load errors reach the caller.
            var gateway = Gateway.Load(gatewayID);
            // Keeps the sensors whose SensorID equals the gateway's SensorID. When the gateway is
            // null the filter rejects everything and the list is empty.
            var sensors = Sensor.LoadAll().Where(sensor => gateway != null && sensor.SensorID == gateway.SensorID);
            var mines = new List<Monnit.Mine.Sensor>();

            foreach (var s in sensors)
            {
                var pendingCommands = PendingCommand.LoadBySensorID(s.SensorID);

                foreach (var cmd in pendingCommands)
                {
                    s.MineSensor.ActionControlCommands.Add(cmd.CommandFrame);

                    if (cmd.IsUrgent)
                    {
                        s.MineSensor.ActionControlCommandIsUrgent = true;
                    }
                }

                mines.Add(s.MineSensor);
            }
            return mines;
        }

        /// <summary>
        /// Lets Mine write its exceptions to the same log, tagged with the location text it passes.
        /// </summary>
        public void LogException(Exception ex, string location)
        {
            ex.Log(location);
        }
    }
}
