/*
 * Adapts a Microsoft Graph participant to IParticipant by holding a reference and reading its
 * fields again on each property access. Participant.FromMicrosoftGraphParticipant wraps a Graph
 * participant in this helper and then copies the values into an immutable Participant.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using Quabelix.TeamsSDK.Graph.Call.Resources.Internal;
    using System.Collections.Immutable;
    using System.Linq;
    using MSGraph = Microsoft.Graph;
    using System;

    internal sealed class InternalGraphParticipantHelper : IParticipant
    {
        private readonly MSGraph.Participant participant;

        public InternalGraphParticipantHelper(MSGraph.Participant participant) => this.participant = participant;

        public string Id => participant.Id;

        /// <summary>
        /// Any null along Info, Identity or the primary identity raises a NullReferenceException
        /// inside the try, and the catch turns it into a ParticipantException.
        /// </summary>
        public string DisplayName 
        { 
            get 
            {
                try 
                {
                    var info = participant.Info;
                    var ident = info.Identity;
                    var primaryIdent = MSGraph.IdentitySetExtensions.GetPrimaryIdentity(ident);

                    // Determine participant display name
                    // Use Microsoft Graph API notation: Participant.Info.Identity.PrimaryIdentity.DisplayName
                    // If missing, use deprecated Participant.Info.AdditionalData["displayName"]
                    string result = primaryIdent.DisplayName;
                    // When the primary identity has no name, the code falls back to the
                    // displayName entry in AdditionalData. If that entry is absent, the original
                    // null or empty value stays; if it is not a string, the result becomes null.
                    if (String.IsNullOrEmpty(result))
                    {
                        if (info.AdditionalData.TryGetValue("displayName", out var value))
                        {
                            result = value as string;
                        }
                    }
                    return result;
                }
                catch(System.NullReferenceException e) 
                {
                    // The catch inspects the chain again to name the first null link. The generic
                    // message stays when every link is present, as when AdditionalData is null.
                    // The triple braces wrap the id in braces, so id p1 gives {p1}.
                    string msg = $"Wrong participant data for user {{{Id}}}.";

                    if (participant.Info == null)
                    {
                        msg = $"Participant.Info for user {{{Id}}} is null.";
                    } 
                    else if (participant.Info.Identity == null) 
                    {
                        msg = $"ParticipantInfo.Identity for user {{{Id}}} is null.";
                    }
                    else if (MSGraph.IdentitySetExtensions.GetPrimaryIdentity(participant.Info.Identity) == null)
                    {
                        msg = $"Can't extract primary identity for user {{{Id}}}.";
                    } 

                    throw new ParticipantException(msg, e);
                } 
            }
        }

        /// <summary>
        /// Unlike DisplayName, a null Info raises an uncaught NullReferenceException here, while a
        /// null Identity gives an empty list through IdentitySetHelper.
        /// </summary>
        public IImmutableList<Identity> Identities
        {
            get
            {
                var info = participant.Info;
                var ident = info.Identity;
                return IdentitySetHelper
                    .GetIdentities(ident)
                    .ToImmutableList();
            }
        }

        /// <summary>
        /// Streams that lack a media type or direction are dropped, and a null MediaStreams
        /// collection throws.
        /// </summary>
        public IImmutableList<MediaStream> MediaStreams => participant.MediaStreams
            .Select(MediaStream.FromMicrosoftGraphMediaStream)
            .Where(x => x != null)
            .ToImmutableList();

        /// <summary>
        /// A null IsMuted or IsInLobby reads as false.
        /// </summary>
        public bool IsMuted => participant.IsMuted.GetValueOrDefault();

        public bool IsInLobby => participant.IsInLobby.GetValueOrDefault();
        public RecordingInfo RecordingInfo => RecordingInfo.FromMicrosoftRecordingInfo(participant.RecordingInfo);
    }
}
