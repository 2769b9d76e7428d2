/*
 * Maps an IdentityType to the Value of the EnumMemberAttribute on its enum member, found by
 * reflection.
 */
namespace Quabelix.TeamsSDK.GraphCall.Resources
{
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;

    public static class IdentityTypeExtensions
    {
        public static string GetStringRepresentation(this IdentityType identityType)
        {
            // Gives null when the value has no named member, for example an undefined cast integer
            // whose ToString is a number, or when the member lacks the attribute.
            return typeof(IdentityType)
                .GetMember(identityType.ToString())
                .FirstOrDefault()
                ?.GetCustomAttributes(false)
                .OfType<EnumMemberAttribute>()
                .FirstOrDefault()?.Value;
        }
    }
}
