/*
 * Names the kinds of identity a participant can have; StringEnumConverter writes and reads each
 * member as the string given in its EnumMember attribute instead of its number.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using Microsoft.Graph;
    using Newtonsoft.Json;
    using System.Runtime.Serialization;


    /// <summary>
    /// This type describes the kind of identity of a participant.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [DataContract]
    public enum IdentityType
    {
        [EnumMember(Value = "user")]
        User,
        [EnumMember(Value = "guest")]
        Guest,
        [EnumMember(Value = "encrypted")]
        Encrypted,
        [EnumMember(Value = "applicationInstance")]
        ApplicationInstance,
        [EnumMember(Value = "application")]
        Application,
        [EnumMember(Value = "phone")]
        Phone,
        [EnumMember(Value = "device")]
        Device,
        /// <summary>
        /// Each value is the member name with a lowercase first letter, e.g. SpoolUser becomes
        /// spoolUser.
        /// </summary>
        [EnumMember(Value = "spoolUser")]
        SpoolUser,
    }
}
