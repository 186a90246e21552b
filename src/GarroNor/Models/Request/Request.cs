/*
 * Classifies messages as inbound, outbound or announcement under a data contract.
 */
using System.Runtime.Serialization;

[DataContract]
public enum eMessageType
{
    /// <summary>
    /// Numbering starts at one, so the default value zero matches no member.
    /// </summary>
    inbound = 1,
    outbound = 2,
    announcement = 3
}
