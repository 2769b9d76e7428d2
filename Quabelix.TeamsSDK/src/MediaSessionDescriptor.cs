/*
 * Captures an IMediaSession's ID, modalities and media configuration as a detached, serialisable
 * value that can be turned to and from JSON. The public constructors copy their inputs. The
 * serialisation pair packs all three values into one compact JSON string under a single key and
 * unpacks it again. The JSON helpers go through Json.NET. It owns no sockets, so disposing it does
 * nothing.
 */
using System;
using Microsoft.Graph;
using System.Collections.Generic;
using Microsoft.Graph.Communications.Calls;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Quabelix.TeamsSDK
{
    [Serializable]
    public sealed class MediaSessionDescriptor : IMediaSession, ISerializable
    {
        private const string DataKey = "data";

        /// <summary>
        /// Kept as text and parsed back to a Guid on every MediaSessionId read.
        /// </summary>
        private readonly string mediaSessionId;
        private readonly IReadOnlyList<Modality> modalityList;

        /// <summary>
        /// Excluded from default field serialisation; GetObjectData writes it explicitly into the
        /// JSON data string instead.
        /// </summary>
        [NonSerialized]
        private readonly JObject mediaConfiguration;

        public MediaSessionDescriptor(
            Guid mediaSessionId,
            IEnumerable<Modality> modalities,
            JObject mediaConfiguration)
        {
            if (mediaSessionId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(mediaSessionId));
            }

            this.mediaSessionId = mediaSessionId.ToString();

            if (modalities == null)
            {
                throw new ArgumentNullException(nameof(modalities));
            }

            // Copied to a list so later changes to the caller's sequence do not alter this
            // descriptor.
            this.modalityList = modalities.ToList();

            if (mediaConfiguration == null)
            {
                throw new ArgumentNullException(nameof(mediaConfiguration));
            }

            // Deep-cloned here and again in GetMediaConfiguration, so neither the source nor later
            // callers can modify the stored configuration.
            this.mediaConfiguration = (JObject)mediaConfiguration.DeepClone();
        }

        public MediaSessionDescriptor(IMediaSession mediaSession)
            : this(mediaSession.MediaSessionId, mediaSession.Modalities, mediaSession.GetMediaConfiguration())
        {
        }

        public Guid MediaSessionId => Guid.Parse(this.mediaSessionId);

        /// <summary>
        /// Each read returns a new array copy of the stored list.
        /// </summary>
        public Modality[] Modalities => this.modalityList.ToArray();

        private MediaSessionDescriptor(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            var data = (string)info.GetValue(DataKey, typeof(string));
            var jObject = JObject.Parse(data);

            // Reads back the properties GetObjectData wrote, keyed by field names. The ID must be
            // present, parse as a GUID and be non-empty; otherwise ArgumentException is thrown, or
            // FormatException from Guid.Parse.
            var mediaSessionIdText = jObject[nameof(MediaSessionDescriptor.mediaSessionId)].ToObject<string>();
            if (mediaSessionIdText == null)
            {
                throw new ArgumentException($@"Missing '{nameof(MediaSessionDescriptor.mediaSessionId)}'", nameof(info));
            }

            var mediaSessionId = Guid.Parse(mediaSessionIdText);
            if (mediaSessionId == Guid.Empty)
            {
                throw new ArgumentException($@"Invalid '{nameof(MediaSessionDescriptor.mediaSessionId)}'", nameof(info));
            }

            var modalitiesText = jObject[nameof(MediaSessionDescriptor.modalityList)].ToObject<IReadOnlyList<Modality>>();
            if (modalitiesText == null)
            {
                throw new ArgumentException($@"Missing '{nameof(MediaSessionDescriptor.modalityList)}'", nameof(info));
            }

            var mediaConfiguration = (JObject)jObject[nameof(MediaSessionDescriptor.mediaConfiguration)];

            this.mediaSessionId = mediaSessionId.ToString();
            this.modalityList = modalitiesText;
            this.mediaConfiguration = mediaConfiguration;
        }

        public static MediaSessionDescriptor FromJsonString(string json) =>
            JsonConvert.DeserializeObject<MediaSessionDescriptor>(json);

        public string ToJsonString(Formatting formatting) => JsonConvert.SerializeObject(this, formatting);

        public JObject GetMediaConfiguration() => (JObject)this.mediaConfiguration.DeepClone();

        public void Dispose()
        {
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var jObject = new JObject
            {
                [nameof(MediaSessionDescriptor.mediaSessionId)] = JToken.FromObject(this.mediaSessionId),
                [nameof(MediaSessionDescriptor.modalityList)] = JToken.FromObject(this.modalityList),
                [nameof(MediaSessionDescriptor.mediaConfiguration)] = this.mediaConfiguration
            };

            // Formatting.None keeps the whole state as one compact string under the "data" key,
            // which the private deserialisation constructor parses.
            info.AddValue(DataKey, JsonConvert.SerializeObject(jObject, Formatting.None));
        }
    }
}
