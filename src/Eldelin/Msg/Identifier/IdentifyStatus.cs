/*
 * Defines four status codes with fixed numeric values 0 through 3.
 */
#pragma warning disable 1591

namespace Eldelin.Msg.Identifier
{
    public enum IdentifyStatus
    {
        Identified = 0,
        TemporaryFailure = 1,
        PermanentFailure = 2,
        Messaging_Unknown = 3,
    }
}
