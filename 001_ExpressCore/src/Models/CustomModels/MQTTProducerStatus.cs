/*
 * Plain data holders, with no logic of their own, for MQTT producer configuration, local gateway
 * status reports, certificate uploads, MQTT default settings and gateway general info. A
 * MqttProducersModel holds named producers, and each one pairs a Name with a
 * MQTTProducerProperties bag. A LocalGatewayStatusModel nests one status block per component, plus
 * an AllMQTTSystemStatusModel that groups per-producer statuses under a summary health. No
 * property has an initializer, so every list and nested object is null until a caller assigns it.
 */
using System.Collections.Generic;

namespace Express_Core.Models.CustomModels
{
    public class MqttProducersModel
    {
        /// <summary>
        /// Null until assigned. Each entry keeps its Name beside its Properties, and the properties
        /// carry no name of their own.
        /// </summary>
        public List<MqttProducerInstanceModel> MQTT_Producers { get; set; }
    }

    public class MqttProducerInstanceModel
    {
        public string Name { get; set; }
        public MQTTProducerProperties Properties { get; set; }
    }

    public class MQTTProducerProperties
    {
        public string Broker_Addr { get; set; }
        /// <summary>
        /// This is the only numeric setting in the class. Other settings that look numeric or
        /// on/off, such as MQTTS, GWC_Reporting_Period and Disabled, are held as strings, so any
        /// parsing is left to the code that reads them.
        /// </summary>
        public int Broker_Port { get; set; }
        public string Inbound_Topic { get; set; }
        public string Client_ID { get; set; }
        public string MQTTS { get; set; }
        public string MQTT_Type { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Validation_Format_String { get; set; }
        public string Validation_Password { get; set; }
        /// <summary>
        /// These three certificate settings are plain strings. CertUploadModel is the type here
        /// that carries certificate data as a byte array.
        /// </summary>
        public string Client_Certificate_File { get; set; }
        public string Client_Certificate_Key_File { get; set; }
        public string Certificate_Authority_File { get; set; }
        public string GatewayCentric_Topic { get; set; }
        public string SensorCentric_Topic { get; set; }
        public string GWC_Format_String { get; set; }
        public string SC_Format_String { get; set; }
        public string SensorData_Format_String { get; set; }
        public string GWC_Reporting_Period { get; set; }
        public string Disabled { get; set; }
    }

    public class LocalGatewayStatusModel
    {
        public long LocalGateway { get; set; }
        public string Health { get; set; }
        /// <summary>
        /// Three of the four component blocks use separate classes of identical shape: Name,
        /// Health, State, and Information, Warnings and Errors lists. A field added to one of them
        /// is not added to the others.
        /// </summary>
        public RadioModuleStatusModel Radio_Module { get; set; }
        public ApolloGatewayStatusModel Apollo_Gateway { get; set; }
        public ExpressCoreStatusModel Express_Core { get; set; }
        /// <summary>
        /// Unlike the other blocks, producers report a summary Health object and a single
        /// Information string, with per-producer detail in Members.
        /// </summary>
        public AllMQTTSystemStatusModel MQTT_Producers { get; set; }
    }

    public class LocalGatewayActiveModel
    {
        public long LocalGateway { get; set; }
       
    }

    public class RadioModuleStatusModel
    {
        public string Name { get; set; }
        public string Health { get; set; }
        public string State { get; set; }
        public List<string> Information { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Errors { get; set; }
    }

    public class ApolloGatewayStatusModel
    {
        public string Name { get; set; }
        public string Health { get; set; }
        public string State { get; set; }
        public List<string> Information { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Errors { get; set; }
    }

    public class ExpressCoreStatusModel
    {
        public string Name { get; set; }
        public string Health { get; set; }
        public string State { get; set; }
        public List<string> Information { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Errors { get; set; }
    }

    public class MQTTProducerStatusModel
    {
        public string Name { get; set; }
        public string Health { get; set; }
        public string State { get; set; }
        public List<string> Information { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Errors { get; set; }
    }

    public class AllMQTTSystemStatusModel
    {
        public string Name { get; set; }
        public string Information { get; set; }
        /// <summary>
        /// Health here is an object of numbers, not the string that single components use.
        /// </summary>
        public AllMQTTSystemHealthModel Health { get; set; }
        public string State { get; set; }
        public List<MQTTProducerStatusModel> Members { get; set; }
    }

    public class AllMQTTSystemHealthModel
    {
        /// <summary>
        /// This is decimal-typed, unlike the int Number beside it. Nothing in these classes ties
        /// the three values together.
        /// </summary>
        public decimal With_warning { get; set; }
        public decimal With_error { get; set; }
        public int Number { get; set; }
    }

    public class CertUploadModel
    {
        public string CertName { get; set; }
        public string BrokerName { get; set; }
        public string CertType { get; set; }
        /// <summary>
        /// Raw file bytes. Together with CertName, BrokerName, CertType and GatewayID, this makes
        /// up the whole payload of one upload.
        /// </summary>
        public byte[] File { get; set; }
        public long GatewayID { get; set; }
    }

    /// <summary>
    /// Shares the producer settings for topics, credentials, validation and format strings. It has
    /// no broker address, port, client id, certificate files or Disabled flag, and it names the
    /// type ProducerType instead of MQTT_Type.
    /// </summary>
    public class MqttDefaultsModel
    {
        public string ProducerType { get; set; }
        public string Inbound_Topic { get; set; }
        public string MQTTS { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Validation_Format_String { get; set; }
        public string Validation_Password { get; set; }
        public string GatewayCentric_Topic { get; set; }
        public string SensorCentric_Topic { get; set; }
        public string GWC_Format_String { get; set; }
        public string SC_Format_String { get; set; }
        public string SensorData_Format_String { get; set; }
        public string GWC_Reporting_Period { get; set; }
    }

    public class LocalGatewayGeneralInfoModel
    {
        public string Gateway_ID { get; set; }
        /// <summary>
        /// Held as a string with no unit stated, as is Gateway_ID. Other models here carry the
        /// gateway id as a long.
        /// </summary>
        public string Internal_queue_command_timeout { get; set; }
    }
}
