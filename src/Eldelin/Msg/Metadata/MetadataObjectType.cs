#pragma warning disable 1591

namespace Eldelin.Msg.Metadata
{
    // The Metadata schema is not in the repo: no member name is known, so every object type arrives as
    // Messaging_Unknown and is kept by name in the message's dynamic fields.
    public enum MetadataObjectType
    {
        /// <summary>
        /// 0 is also the default value, so an unset field reads as this member.
        /// </summary>
        Messaging_Unknown = 0,
    }
}
