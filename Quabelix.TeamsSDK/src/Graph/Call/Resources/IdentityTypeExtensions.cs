/*
 * Uses reflection to return the EnumMember value declared on an IdentityType member, or null when
 * the value has no matching member or no such attribute.
 */
using Microsoft.Graph;
using System.Linq;
using System.Runtime.Serialization;

namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
	public static class IdentityTypeExtensions
	{
		public static string GetStringRepresentation(this IdentityType identityType)
		{
			var info = typeof(IdentityType).GetMember(identityType.ToString());
			var attributes = info.FirstOrDefault()?.GetCustomAttributes(false);
			var enumMember = attributes?.OfType<EnumMemberAttribute>().FirstOrDefault();
			return enumMember?.Value;
		}
	}
}
