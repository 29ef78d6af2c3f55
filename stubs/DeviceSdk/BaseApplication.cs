// Stand-in for the device SDK (not served): the BaseApplication enums.
namespace BaseApplication
{
    /// <summary>
    /// Values are the application ids stored in the database (undefined ids are allowed).
    /// </summary>
    public enum eSensorApplication
    {
        TEMPERATURE = 2,
        DRY_CONTACT = 3,
        HUMIDITY = 4,
        GenericGateway = 90,
        LTE = 91,
        PoE = 92
    }

    /// <summary>
    /// Values are GatewayTypeID values.
    /// </summary>
    public enum eGatewayType
    {
        Gateway3510 = 1
    }

    public enum eMineListenerProtocol
    {
        Tcp
    }
}
