// Stand-in for the BACnet library (not served): the enumerations the callers name, with the protocol's numbers.
namespace System.IO.BACnet
{
    /// <summary>
    /// Each enum here keeps only a few of the library's members, with the protocol's numbers.
    /// </summary>
    public enum BacnetObjectTypes : uint
    {
        OBJECT_ANALOG_INPUT = 0,
        OBJECT_ANALOG_VALUE = 2,
        OBJECT_BINARY_INPUT = 3,
        OBJECT_BINARY_VALUE = 5,
        OBJECT_DEVICE = 8
    }

    public enum BacnetPropertyIds : uint
    {
        PROP_ALL = 8,
        PROP_APDU_TIMEOUT = 11,
        PROP_APPLICATION_SOFTWARE_VERSION = 12,
        PROP_DESCRIPTION = 28,
        PROP_DEVICE_ADDRESS_BINDING = 30,
        PROP_EVENT_STATE = 36,
        PROP_FIRMWARE_REVISION = 44,
        PROP_MAX_APDU_LENGTH_ACCEPTED = 62,
        PROP_MODEL_NAME = 70,
        PROP_NUMBER_OF_APDU_RETRIES = 73,
        PROP_OBJECT_IDENTIFIER = 75,
        PROP_OBJECT_LIST = 76,
        PROP_OBJECT_NAME = 77,
        PROP_OBJECT_TYPE = 79,
        PROP_OUT_OF_SERVICE = 81,
        PROP_POLARITY = 84,
        PROP_PRESENT_VALUE = 85,
        PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED = 96,
        PROP_PROTOCOL_SERVICES_SUPPORTED = 97,
        PROP_PROTOCOL_VERSION = 98,
        PROP_SEGMENTATION_SUPPORTED = 107,
        PROP_STATUS_FLAGS = 111,
        PROP_SYSTEM_STATUS = 112,
        PROP_UNITS = 117,
        PROP_VENDOR_IDENTIFIER = 120,
        PROP_VENDOR_NAME = 121
    }

    public enum BacnetUnitsId : uint
    {
        UNITS_AMPERES = 3,
        UNITS_VOLTS = 5,
        UNITS_DEGREES_CELSIUS = 62,
        UNITS_NO_UNITS = 95,
        UNITS_PERCENT = 98
    }

    public enum BacnetConfirmedServices : byte
    {
        SERVICE_CONFIRMED_READ_PROPERTY = 12,
        SERVICE_CONFIRMED_READ_PROP_MULTIPLE = 14,
        SERVICE_CONFIRMED_WRITE_PROPERTY = 15
    }

    public enum BacnetErrorClasses : uint
    {
        ERROR_CLASS_DEVICE = 0,
        ERROR_CLASS_OBJECT = 1
    }

    public enum BacnetErrorCodes : uint
    {
        ERROR_CODE_OTHER = 0,
        ERROR_CODE_UNKNOWN_OBJECT = 31,
        ERROR_CODE_WRITE_ACCESS_DENIED = 40
    }

    public enum BacnetSegmentations : byte
    {
        SEGMENTATION_BOTH = 0
    }

    /// <summary>
    /// This stub declares no members, unlike the library, which names the segment counts; a value
    /// here is only a raw byte.
    /// </summary>
    public enum BacnetMaxSegments : byte
    {
    }

    public enum BacnetDeviceStatus : uint
    {
        OPERATIONAL = 0
    }

    public enum BacnetApplicationTags : byte
    {
        BACNET_APPLICATION_TAG_ENUMERATED = 9
    }

    public enum BacnetServicesSupported : uint
    {
        SERVICE_SUPPORTED_READ_PROPERTY = 12,
        SERVICE_SUPPORTED_WRITE_PROPERTY = 15
    }

    public enum BacnetEventStates : uint
    {
        EVENT_STATE_NORMAL = 0
    }

    public enum BacnetStatusFlags : byte
    {
        STATUS_FLAG_IN_ALARM = 0
    }
}
