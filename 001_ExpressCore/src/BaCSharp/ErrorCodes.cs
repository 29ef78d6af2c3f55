/*
 * Result codes where zero means success and every failure is negative.
 */
namespace BaCSharp
{
    public enum ErrorCodes
    {
        Good = 0x00,
        GenericError = -1,
        NotExist = -2,
        NotForMe = -3,
        WriteAccessDenied = -4,
        OutOfRange = -5
    }
}
