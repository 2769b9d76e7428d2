using System.Collections.Generic;
using System.Linq;

namespace Quabelix.TeamsSDK.GraphCall.Resources
{
	public static class IParticipantExtensions
	{
		/// <summary>
		/// The first identity is treated as primary. The result is null when the participant has
		/// none.
		/// </summary>
		public static Identity GetPrimaryIdentity(this IParticipant participant)
		{
			return participant.Identities.FirstOrDefault();
		}

		/// <summary>
		/// The result has the form "type:id", for example "guest:abc" for a guest identity with id
		/// "abc". With no identities, it falls back to "unknown:" followed by the participant id.
		/// </summary>
		public static string GetPrimaryIdentityId(this IParticipant participant)
		{
			var primaryIdentity = participant.GetPrimaryIdentity();

			if (primaryIdentity != null)
			{
				// See https://docs.microsoft.com/en-us/graph/api/resources/communications-identity#members
				var typePrefix = primaryIdentity.Type.GetStringRepresentation();
				return $"{typePrefix}:{primaryIdentity.Id}";
			}
			else
				return $"unknown:{participant.Id}";
		}

		public static bool IsGuest(this IParticipant participant)
		{
			return participant.Identities.Any(x => x.Type == IdentityType.Guest);
		}

		public static IEnumerable<MediaStream> GetAudioStreams(this IParticipant participant)
		{
		    return participant.MediaStreams.Where(x => x.MediaType == Microsoft.Graph.Modality.Audio);
		}

		public static IEnumerable<MediaStream> GetVideoStreams(this IParticipant participant)
		{
			return participant.MediaStreams.Where(x => x.MediaType == Microsoft.Graph.Modality.Video);
		}

		/// <summary>
		/// Throws InvalidOperationException if the participant has more than one screen-sharing
		/// stream.
		/// </summary>
		public static MediaStream GetVbssStream(this IParticipant participant)
		{
			return participant.MediaStreams.SingleOrDefault(x => x.MediaType == Microsoft.Graph.Modality.VideoBasedScreenSharing);
		}

		public static MediaStream GetSendAudioStream(this IParticipant participant)
		{
			// A participant counts as sending audio if any of its audio streams is SendReceive or
			// SendOnly. Receive-only and inactive streams are ignored.
			return participant.GetAudioStreams().Where(x => x.Direction == Microsoft.Graph.MediaDirection.SendReceive || x.Direction == Microsoft.Graph.MediaDirection.SendOnly).FirstOrDefault();
		}

		public static MediaStream GetSendVideoStream(this IParticipant participant)
		{
			return participant.GetVideoStreams().Where(x => x.Direction == Microsoft.Graph.MediaDirection.SendReceive || x.Direction == Microsoft.Graph.MediaDirection.SendOnly).FirstOrDefault();
		}

		public static MediaStream GetSendVbssStream(this IParticipant participant)
		{
			var vbssStream = participant.GetVbssStream();

			// A screen share counts as presenting only when its stream is SendOnly. Unlike audio
			// and video, SendReceive does not count.
			return vbssStream != null && vbssStream.Direction == Microsoft.Graph.MediaDirection.SendOnly ? vbssStream : null;
		}

		public static bool IsSendingAudio(this IParticipant participant)
		{
			return participant.GetSendAudioStream() != null;
		}

		public static bool IsSendingVideo(this IParticipant participant)
		{
			return participant.GetSendVideoStream() != null;
		}

		public static bool IsSharingPresentation(this IParticipant participant)
		{
			return participant.GetSendVbssStream() != null;
		}
	}
}
