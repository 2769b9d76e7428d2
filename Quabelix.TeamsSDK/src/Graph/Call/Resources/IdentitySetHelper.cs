/*
 * Flattens a Graph IdentitySet into typed Identity values, one for each populated slot.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
	public static class IdentitySetHelper
	{
		public static IEnumerable<Identity> GetIdentities(IdentitySet identitySet)
		{
			if (identitySet == null)
			{
				return Array.Empty<Identity>();
			}

			// Slots are read in this fixed order (user, guest, phone, application instance,
			// application), and the result keeps that order.
			var identityTuples = new[]
			{
				(IdentityType.User, identitySet.User),
				(IdentityType.Guest, identitySet.GetGuest()),
				(IdentityType.Phone, identitySet.GetPhone()),
				(IdentityType.ApplicationInstance, identitySet.GetApplicationInstance()),
				(IdentityType.Application, identitySet.Application)
			};

			// The query runs lazily on enumeration; empty slots map to null and are dropped.
			return identityTuples
				.Select(x => Identity.FromMicrosoftGraphIdentity(x.Item1, x.Item2))
				.Where(x => x != null);
		}
	}
}
