/*
 * Drives a fixed, ordered set of video receive sockets, where each socket's position is its
 * receive stream index. Status events from the sockets mark an index as activated. Subscribe and
 * unsubscribe calls do nothing until their index is activated. ReceiveStreamsActive fires once,
 * when the last index becomes active. Received frames are re-raised through one shared event,
 * tagged with their stream index. The sockets' media handlers stay attached only while that event
 * has at least one subscriber. Dispose detaches every handler this class attached.
 */
using Microsoft.Skype.Bots.Media;
using Quabelix.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Receiver of event-based multicast video streams, using video sockets.
    /// </summary>
    public sealed class MulticastVideoSocketReceiver : IH264MulticastVideoReceiveStreams
    {
        /// <summary>
        /// The list order defines the stream indexes, so index 0 always means the first socket
        /// passed to the constructor.
        /// </summary>
        private readonly IImmutableList<IVideoSocket> videoRecvSockets;
        /// <summary>
        /// Maps each socket id to its list position; for sockets with ids 7 and 9 this gives 7→0
        /// and 9→1. ToImmutableDictionary throws on duplicate socket ids.
        /// </summary>
        private readonly IImmutableDictionary<int, int> recvVideoSocketIdToRecvStreamIndexMap;
        /// <summary>
        /// One flag per stream index, read and written only under videoSubscriptionLock; this class
        /// sets flags to true and never back to false.
        /// </summary>
        private readonly bool[] recvStreamActivated;
        private readonly ILogger logger;

        /// <summary>
        /// Guards the activation flags together with the subscribe and unsubscribe calls, so a
        /// subscribe cannot overlap its stream's activation.
        /// </summary>
        private readonly object videoSubscriptionLock = new object();
        /// <summary>
        /// Guards the private subscriber delegate and the attaching and detaching of socket media
        /// handlers.
        /// </summary>
        private readonly object eventLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="MulticastVideoSocketReceiver"/> class.
        /// </summary>
        /// <param name="videoRecvSockets">The video receive sockets.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">Argument <paramref name="videoRecvSockets"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException">Argument <paramref name="logger"/> is <c>null</c>.</exception>
        public MulticastVideoSocketReceiver(
            IEnumerable<IVideoSocket> videoRecvSockets,
            ILogger logger)
        {
            if (videoRecvSockets == null) throw new ArgumentNullException(nameof(videoRecvSockets));

            this.videoRecvSockets = videoRecvSockets.ToImmutableList();

            // The index comes from the Select overload that passes each element's position.
            recvVideoSocketIdToRecvStreamIndexMap = this.videoRecvSockets
                .Select((videoRecvSocket, i) => (videoRecvSocket.SocketId, i))
                .ToImmutableDictionary(x => x.SocketId, x => x.i);

            recvStreamActivated = new bool[this.videoRecvSockets.Count];

            foreach (var videoRecvSocket in this.videoRecvSockets)
            {
                // Status handlers stay attached from construction until Dispose, whether or not
                // anyone listens for buffers.
                videoRecvSocket.VideoReceiveStatusChanged += OnVideoReceiveStatusChanged;
            }

            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? ReceiveStreamsActive;

        /// <inheritdoc/>
        public event EventHandler<MulticastVideoStreamBufferReceivedEventArgs>? MulticastVideoStreamBufferReceived
        {
            add
            {
                lock (eventLock)
                {
                    // Handlers are attached only on the change from no subscribers to at least
                    // one, so each socket gets OnVideoMediaReceived once, however many subscribers
                    // are added.
                    var hasEventSubscribers = MulticastVideoStreamBufferReceivedEventSubscribers != null;

                    MulticastVideoStreamBufferReceivedEventSubscribers += value;

                    var hasEventSubscribersNew = MulticastVideoStreamBufferReceivedEventSubscribers != null;

                    // We know that '+=' on event will create a new value for the event so no need for a lock.
                    if (!hasEventSubscribers && hasEventSubscribersNew)
                    {
                        foreach (var videoRecvSocket in videoRecvSockets)
                        {
                            videoRecvSocket.VideoMediaReceived += OnVideoMediaReceived;
                        }
                    }
                }
            }
            remove
            {
                lock (eventLock)
                {
                    // Handlers are detached only when the last subscriber goes. Removing a handler
                    // that was never added leaves the delegate as it was, so nothing is detached
                    // then.
                    var hasEventSubscribers = MulticastVideoStreamBufferReceivedEventSubscribers != null;

                    MulticastVideoStreamBufferReceivedEventSubscribers -= value;

                    var hasEventSubscribersNew = MulticastVideoStreamBufferReceivedEventSubscribers != null;

                    // We know that '-=' on event will create a new value for the event so no need for a lock.
                    if (hasEventSubscribers && !hasEventSubscribersNew)
                    {
                        foreach (var videoRecvSocket in videoRecvSockets)
                        {
                            videoRecvSocket.VideoMediaReceived -= OnVideoMediaReceived;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Backing multicast delegate for the public event; its null or non-null state decides
        /// whether socket media handlers are attached.
        /// </summary>
        private event EventHandler<MulticastVideoStreamBufferReceivedEventArgs>? MulticastVideoStreamBufferReceivedEventSubscribers;

        private int NumVideoRecvStreams => videoRecvSockets.Count;

        /// <summary>
        /// Releases all allocated resources.
        /// </summary>
        public void Dispose()
        {
            // Status handlers are removed outside eventLock because the event accessors never
            // touch them.
            foreach (var videoRecvSocket in videoRecvSockets)
            {
                videoRecvSocket.VideoReceiveStatusChanged -= OnVideoReceiveStatusChanged;
            }

            lock (eventLock)
            {
                // Media handlers are attached exactly while the delegate is non-null, so they are
                // detached only then, and clearing the delegate keeps that rule.
                if (MulticastVideoStreamBufferReceivedEventSubscribers != null)
                {
                    foreach (var videoRecvSocket in videoRecvSockets)
                    {
                        videoRecvSocket.VideoMediaReceived -= OnVideoMediaReceived;
                    }

                    MulticastVideoStreamBufferReceivedEventSubscribers = null;
                }
            }
        }

        /// <inheritdoc/>
        public bool SubscribeToVideoStream(
            int recvStreamIdx,
            VideoResolution videoResolution,
            uint msi)
        {
            // Both overloads share one path; this one pins the subscription to the given MSI.
            return SubscribeToVideoStreamInternal(recvStreamIdx, videoResolution, msi);
        }

        /// <inheritdoc/>
        public bool SubscribeToVideoStream(
            int recvStreamIdx,
            VideoResolution videoResolution)
        {
            // Without an MSI, the socket overload that takes only a resolution is used.
            return SubscribeToVideoStreamInternal(recvStreamIdx, videoResolution);
        }

        /// <inheritdoc/>
        public void UnsubscribeFromVideoStream(int recvStreamIdx)
        {
            ThrowIfRecvStreamIndexNotInRange(recvStreamIdx);

            var videoRecvSocket = videoRecvSockets[recvStreamIdx];

            lock (videoSubscriptionLock)
            {
                // We unsubscribe only if the receiver was activated, since this is a requirement of the Teams SDK.
                if (!recvStreamActivated[recvStreamIdx])
                {
                    return;
                }

                try
                {
                    // ObjectDisposedException, InvalidOperationException and SkypeMediaException
                    // are logged and swallowed; other exceptions propagate to the caller.
                    videoRecvSocket.Unsubscribe();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
                {
                    logger.Warn(e);
                }
            }
        }

        /// <inheritdoc/>
        public void RequestKeyFrame(int recvStreamIdx)
        {
            ThrowIfRecvStreamIndexNotInRange(recvStreamIdx);

            var videoRecvSocket = videoRecvSockets[recvStreamIdx];

            try
            {
                // Unlike subscribe and unsubscribe, this call does not check activation or take
                // the subscription lock.
                videoRecvSocket.RequestKeyFrame();
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                logger.Warn(e);
            }
        }

        /// <inheritdoc/>
        public void SetReceiveBitRateLimit(int recvStreamIdx, uint bitsPerSecond)
        {
            ThrowIfRecvStreamIndexNotInRange(recvStreamIdx);

            var videoRecvSocket = videoRecvSockets[recvStreamIdx];

            try
            {
                // Failures of the three handled exception types are logged only, so callers get no
                // signal that the limit was not applied.
                videoRecvSocket.SetReceiveBandwidthLimit(bitsPerSecond);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                logger.Warn(e);
            }
        }

        private void ThrowIfRecvStreamIndexNotInRange(int recvStreamIdx)
        {
            // Valid indexes run from 0 to the socket count minus one; with 3 sockets, index 3 or
            // -1 throws.
            if (recvStreamIdx < 0 || recvStreamIdx >= NumVideoRecvStreams)
            {
                throw new ArgumentOutOfRangeException(nameof(recvStreamIdx), recvStreamIdx, "Receive stream index out of range");
            }
        }

        private void OnVideoReceiveStatusChanged(object sender, VideoReceiveStatusChangedEventArgs e)
        {
            // Statuses other than Active are ignored and never clear a flag.
            if (e.MediaReceiveStatus == MediaReceiveStatus.Active)
            {
                var recvStreamsActive = false;

                lock (videoSubscriptionLock)
                {
                    // The sender's socket id is translated back to its stream index through the
                    // map built in the constructor.
                    var recvStreamIdx = recvVideoSocketIdToRecvStreamIndexMap[e.SocketId];

                    if (!recvStreamActivated[recvStreamIdx])
                    {
                        recvStreamActivated[recvStreamIdx] = true;

                        // The all-active check runs only when a flag flips. With 3 streams
                        // activating in the order 0, 2, 1, only the third activation yields true,
                        // and a repeated Active status for an index is skipped, so the event fires
                        // at most once.
                        recvStreamsActive = recvStreamActivated.All(x => x);
                    }
                }

                if (recvStreamsActive)
                {
                    // Raised after the lock is released, so handlers can call subscribe without
                    // taking the lock again.
                    ReceiveStreamsActive?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnVideoMediaReceived(object sender, VideoMediaReceivedEventArgs e)
        {
            // Impl note: The current implementation of event handling uses a single event that ALL video receive streams subscribe to.
            //            This means that we 'Unicast' to subscribers since we need the video session that will receive the data.

            var recvStreamIdx = recvVideoSocketIdToRecvStreamIndexMap[e.SocketId];

            // Every subscriber receives buffers from all streams and must filter on RecvStreamIdx.
            var eventArgs = new MulticastVideoStreamBufferReceivedEventArgs(recvStreamIdx, e.Buffer);

            // The null check covers the last subscriber being removed while a frame is being
            // delivered.
            MulticastVideoStreamBufferReceivedEventSubscribers?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Shared by both public subscribe overloads; a null msi selects the socket overload that
        /// takes only a resolution.
        /// </summary>
        private bool SubscribeToVideoStreamInternal(int recvStreamIdx, VideoResolution videoResolution, uint? msi = null)
        {
            ThrowIfRecvStreamIndexNotInRange(recvStreamIdx);

            var videoRecvSocket = videoRecvSockets[recvStreamIdx];

            lock (videoSubscriptionLock)
            {
                // We can't subscribe unless the receiver is activated, since this is a requirement of the Teams SDK.
                if (!recvStreamActivated[recvStreamIdx])
                {
                    return false;
                }

                try
                {
                    // The range check and the socket lookup happen before the lock; only the
                    // activation check and the socket call run under it.
                    if (msi != null)
                    {
                        videoRecvSocket.Subscribe(videoResolution, msi.Value);
                    }
                    else
                    {
                        videoRecvSocket.Subscribe(videoResolution);
                    }

                    // True means only that the socket call did not throw.
                    return true;
                }
                catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
                {
                    // The three handled exception types become a false result; any other exception
                    // propagates to the caller.
                    logger.Warn(e);

                    return false;
                }
            }
        }
    }
}
