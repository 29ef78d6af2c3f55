// Stand-in for the M2Mqtt library (not served): the QoS constants of MqttMsgBase.
namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public abstract class MqttMsgBase
    {
        public const byte QOS_LEVEL_AT_LEAST_ONCE = 1;
    }
}
