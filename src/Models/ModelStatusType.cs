/*
 * Model status values, each marked as a data-contract enum member for serialization.
 */
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    [DataContract]
    public enum ModelStatusType
    {
        [EnumMember]Unknown,
        [EnumMember]Working,
        [EnumMember]RateLimited,
        [EnumMember]Broken
    }
}
