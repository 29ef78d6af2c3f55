namespace BACnet_Core.Models
{
    /// <summary>
    /// Sensor application ids (SensorMessage.ProfileID, Sensor.ApplicationID) the BACnet plug-in
    /// publishes. Temperature and DryContact equal the device SDK's TEMPERATURE and DRY_CONTACT;
    /// FirstAlertMinMaxAverage (humidity and temperature) its HUMIDITY. 12, 13 and 76 are other
    /// applications and are not used here.
    /// </summary>
    public enum SensorApplications
    {
        Temperature = 2,
        DryContact = 3,
        FirstAlertMinMaxAverage = 4,
        DC_Voltage_1V = 20,
        WaterDetection = 21,
        Activity_Detection = 22,
        MagenticPresence = 23,
        OpenClosed = 24,
        Button = 25,
        IRMotion = 26,
        ACVoltage_500V = 27,
        High_Temperature = 28,
        Low_Temperature = 29,
        Water_Temperature = 30,
        DuctTemperature = 31,
        Current_Zero_To_Twenty_Amp = 32,
        SelfContainedCurrent_GridPoint_20A = 33,
        SingleCoreCurrent_GridPoint_120A = 34
    }
}
