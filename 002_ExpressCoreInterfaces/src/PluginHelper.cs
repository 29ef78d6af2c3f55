/*
 * Process-wide singleton that relays host events to plugins: the host hooks its own events to the
 * Handle_ methods, each of which re-raises the matching event with the helper as sender, and
 * plugins subscribe to those events. Sensor lists come from whichever function the host stores in
 * LoadSensorMethod, so it must be assigned before GetSensorList runs.
 */
using Monnit.Mine;
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;

namespace Express_Core_Interfaces
{
    public sealed class PluginHelper
    {
        private static PluginHelper _Instance = null;
        private static readonly object padlock = new object();

        public static PluginHelper Instance
        {
            get
            {
                // The lock makes the null check and the creation one step, so concurrent first
                // callers still get a single instance.
                lock (padlock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new PluginHelper();
                    }
                    return _Instance;
                }
            }
        }
        private PluginHelper()
        {
        }

        public event EventHandler<SensorMessagesEventArgs> SensorMessage;
        public event EventHandler<GatewayMessageEventArgs> GatewayMessage;
        public event EventHandler<HandlePersistSensorEventArgs> PersistSensor;
        public event EventHandler<HandlePersistGatewayEventArgs> PersistGateway;
        public event EventHandler<HandleLogExceptionEventArgs> LogException;
        /// <summary>
        /// Never raised by this helper, unlike the other events.
        /// </summary>
        public event EventHandler<EventCommandEventArgs> ControlCommandResponse;

        public void Handle_SensorMessage(object sender, SensorMessagesEventArgs e)
        {
            // With no subscribers the message is silently dropped; the original sender is replaced
            // by this helper.
            if (SensorMessage != null)
            {
                SensorMessage(this, e);
            }
        }

        public void Handle_GatewayMessage(object sender, GatewayMessageEventArgs e)
        {
            if (GatewayMessage != null)
            {
                GatewayMessage(this, e);
            }
        }
        public void Handle_PersistSensor(object sender, HandlePersistSensorEventArgs e)
        {
            if (PersistSensor != null)
            {
                PersistSensor(this, e);
            }
        }
        public void Handle_PersistGateway(object sender, HandlePersistGatewayEventArgs e)
        {
            if (PersistGateway != null)
            {
                PersistGateway(this, e);
            }
        }
        public void Handle_LogException(object sender, HandleLogExceptionEventArgs e)
        {
            if (LogException != null)
            {
                LogException(this, e);
            }
        }
        public delegate List<IPluginSensor> LoadSensorCall();
        /// <summary>
        /// Public field, so any code holding the helper can replace the loader.
        /// </summary>
        public LoadSensorCall LoadSensorMethod;
        /// <summary>
        /// Invokes the stored delegate directly; if LoadSensorMethod is still null, this throws
        /// NullReferenceException.
        /// </summary>
        public List<IPluginSensor> GetSensorList()
        {
            return LoadSensorMethod();
        }
    }
}
