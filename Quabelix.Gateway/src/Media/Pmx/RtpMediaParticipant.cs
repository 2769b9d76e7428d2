/*
 * Wraps two media-engine participants and four RTP sessions (audio, video, inbound presentation,
 * outbound presentation) into one call leg, and holds three allocated port pairs for its lifetime.
 * Setup has a fixed order. Local SSRCs are added before SetReceiveDescription, and remote SSRCs
 * before SetSendDescription. SetSendDescription then builds all inputs in SetupReceive and all
 * outputs in SetupSend. The Connect methods work only after that. Incoming video VSRs arrive
 * through a session callback, are mapped from remote SSRC to stream index, and are raised again as
 * VsrReceived.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using Quabelix.Logging;
using Quabelix.Logging.NLog;
using Quabelix.PmxSharp;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    /// <summary>
    /// Dispose returns the three base ports to the allocator passed to the constructor, so that
    /// allocator has to remain usable until this object is disposed.
    /// </summary>
    public sealed class RtpMediaParticipant : ThreadSafeDisposable, IRtpMediaConnector
    {
        private readonly IPortPairAllocator portPairAllocator;
        private readonly IParticipant mainPmxParticipant;
        private readonly IRtpSession audioSession;
        private readonly IRtpSession videoSession;
        private readonly IRtpSession inboundPresentationSession;
        private readonly IParticipant outboundPresentationPmxParticipant;
        private readonly IRtpSession outboundPresentationSession;
        private readonly ushort audioBasePort;
        private readonly ushort videoBasePort;
        private readonly ushort presentationBasePort;
        /// <summary>
        /// The array slots exist from construction, but every input and output stays null until
        /// SetSendDescription runs SetupReceive and SetupSend.
        /// </summary>
        private IInput audioInput;
        private IOutput audioOutput;
        private IInput[] videoInputs;
        private IOutput[] videoOutputs;
        private IInput[] presentationInputs;
        private IOutput presentationOutput;
        /// <summary>
        /// receiveDescriptionSet closes the local SSRC adders and is required by
        /// SetSendDescription. sendDescriptionSet closes the remote SSRC adders and opens the
        /// Connect methods.
        /// </summary>
        private bool receiveDescriptionSet;
        private bool sendDescriptionSet;
        /// <summary>
        /// Per stream index, these hold the (media SSRC, RTX SSRC) pairs. Entry 0 of a local list
        /// is the SSRC that SetupSend gives the output and that outgoing VSRs carry.
        /// </summary>
        private List<VideoSsrcDesc>[] localVideoStreamSsrcs;
        private List<VideoSsrcDesc>[] remoteVideoStreamSsrcs;
        private List<VideoSsrcDesc> localPresentationStreamSsrcs;
        private List<VideoSsrcDesc> remotePresentationStreamSsrcs;

        /// <summary>
        /// Maps each remote video media SSRC to its stream index so that an incoming VSR can be
        /// attributed to a stream. AddRemoteVideoStreamSsrc fills it, and nothing here removes
        /// entries.
        /// </summary>
        private readonly Dictionary<uint, int> remoteVideoSsrcToStreamIdxMap = new Dictionary<uint, int>();
        
        public RtpMediaParticipant(IPmxRoot pmxRoot,
                                   int numVideoInputStreams,
                                   int numVideoOutputStreams,
                                   int numPresentationInputStreams,
                                   IPAddress localListeningAddress,
                                   IPAddress localPublicAddress,
                                   IPortPairAllocator portPairAllocator)
        {
            Logger = new PexNLogLogger(NLog.LogManager.GetLogger(GetType().FullName));

            this.portPairAllocator = portPairAllocator;

            mainPmxParticipant = pmxRoot.CreateParticipant();
            outboundPresentationPmxParticipant = pmxRoot.CreateParticipant();
            audioSession = mainPmxParticipant.CreateRtpSession();
            videoSession = mainPmxParticipant.CreateRtpSession();
            inboundPresentationSession = mainPmxParticipant.CreateRtpSession();
            outboundPresentationSession = outboundPresentationPmxParticipant.CreateRtpSession();

            // Both video SSRC arrays are sized by the output count, so the adders accept stream
            // indexes 0 to numVideoOutputStreams - 1. Any other index throws
            // IndexOutOfRangeException.
            videoOutputs = new IOutput[numVideoOutputStreams];
            videoInputs = new IInput[numVideoInputStreams];
            presentationInputs = new IInput[numPresentationInputStreams];
            localVideoStreamSsrcs = new List<VideoSsrcDesc>[numVideoOutputStreams];
            remoteVideoStreamSsrcs = new List<VideoSsrcDesc>[numVideoOutputStreams];
            
            // Each allocation yields a base port: RTP uses it and RTCP uses the next port. A base
            // of 40000 gives RTP 40000 and RTCP 40001.
            audioBasePort = this.portPairAllocator.AllocatePortPair();
            videoBasePort = this.portPairAllocator.AllocatePortPair();
            presentationBasePort = this.portPairAllocator.AllocatePortPair();
            LocalListeningAudioPorts = new RtpPortPair(
                new RtpPort(localListeningAddress, (int)audioBasePort),
                new RtpPort(localListeningAddress, (int)(audioBasePort + 1)));
            LocalListeningVideoPorts = new RtpPortPair(
                new RtpPort(localListeningAddress, (int)videoBasePort),
                new RtpPort(localListeningAddress, (int)(videoBasePort + 1)));
            LocalListeningPresentationPorts = new RtpPortPair(
                new RtpPort(localListeningAddress, (int)presentationBasePort),
                new RtpPort(localListeningAddress, (int)(presentationBasePort + 1)));
            
            // The public pairs reuse the listening port numbers and change only the address.
            LocalPublicAudioPorts = new RtpPortPair(
                new RtpPort(localPublicAddress, LocalListeningAudioPorts.Rtp.Port),
                new RtpPort(localPublicAddress, LocalListeningAudioPorts.Rtcp.Port));
            LocalPublicVideoPorts = new RtpPortPair(
                new RtpPort(localPublicAddress, LocalListeningVideoPorts.Rtp.Port),
                new RtpPort(localPublicAddress, LocalListeningVideoPorts.Rtcp.Port));
            LocalPublicPresentationPorts = new RtpPortPair(
                new RtpPort(localPublicAddress, LocalListeningPresentationPorts.Rtp.Port),
                new RtpPort(localPublicAddress, LocalListeningPresentationPorts.Rtcp.Port));

            // Each session starts bound only to local ports, and SetRemoteAudioPorts and its
            // siblings rebind it with the remote pair later. Both presentation sessions share one
            // local pair.
            audioSession.SetPorts(LocalListeningAudioPorts);
            videoSession.SetPorts(LocalListeningVideoPorts);
            inboundPresentationSession.SetPorts(LocalListeningPresentationPorts);
            outboundPresentationSession.SetPorts(LocalListeningPresentationPorts);
        }

        public event EventHandler<VsrReceivedEventArgs> VsrReceived;

        /// <summary>
        /// The length is fixed at construction, so this value is valid before setup even while the
        /// slots are still null.
        /// </summary>
        public int NumVideoOutputs => videoOutputs.Length;

        public IInputHandle AudioInput => audioInput;

        /// <summary>
        /// Wraps the live array, so slots that SetupReceive fills later show through. Before that,
        /// every entry is null.
        /// </summary>
        public IReadOnlyList<IInputHandle> VideoInputs => Array.AsReadOnly(videoInputs);

        public IReadOnlyList<IInputHandle> PresentationInputs => Array.AsReadOnly(presentationInputs);

        public RtpPortPair LocalPublicAudioPorts { get; }

        public RtpPortPair LocalPublicVideoPorts { get; }

        public RtpPortPair LocalPublicPresentationPorts { get; }
        
        private RtpPortPair LocalListeningAudioPorts { get; }
        
        private RtpPortPair LocalListeningVideoPorts { get; }

        private RtpPortPair LocalListeningPresentationPorts { get; }
        
        /// <summary>
        /// SetReceiveDescription and SetSendDescription store these descriptions. SetupReceive,
        /// SetupSend, the Connect methods and the VSR senders read them, and they are null until
        /// stored.
        /// </summary>
        private RtpAudioReceiveDescription AudioRecvDesc { get; set; }

        private RtpVideoReceiveDescription VideoRecvDesc { get; set; }

        private RtpVideoReceiveDescription PresentationRecvDesc { get; set; }
        
        private RtpAudioSendDescription AudioSendDesc { get; set; }

        private RtpVideoSendDescription VideoSendDesc { get; set; }

        private RtpVideoSendDescription PresentationSendDesc { get; set; }
      
        private ILogger Logger { get; }

        public void SetRemoteAudioPorts(RtpPortPair remoteAudioPorts)
        {
            audioSession.SetPorts(LocalListeningAudioPorts, remoteAudioPorts);
        }

        public void SetRemoteVideoPorts(RtpPortPair remoteVideoPorts)
        {
            videoSession.SetPorts(LocalListeningVideoPorts, remoteVideoPorts);
        }

        /// <summary>
        /// Presentation is sent on a session of the second participant but to the same remote pair,
        /// so both presentation sessions get the remote ports.
        /// </summary>
        public void SetRemotePresentationPorts(RtpPortPair remotePresentationPorts)
        {
            inboundPresentationSession.SetPorts(LocalListeningPresentationPorts, remotePresentationPorts);
            outboundPresentationSession.SetPorts(LocalListeningPresentationPorts, remotePresentationPorts);
        }

        /// <summary>
        /// Must be called before SetReceiveDescription. Repeated calls for one index append pairs,
        /// and the first pair added becomes that stream's output SSRC.
        /// </summary>
        public void AddLocalVideoStreamSsrc(int streamIdx, uint localVideoSsrc, uint localRtxSsrc)
        {
            if (receiveDescriptionSet)
                throw new InvalidOperationException("Receive description already set");

            if (localVideoStreamSsrcs[streamIdx] == null)
                localVideoStreamSsrcs[streamIdx] = new List<VideoSsrcDesc>();

            localVideoStreamSsrcs[streamIdx].Add(new VideoSsrcDesc(localVideoSsrc, localRtxSsrc));
        }

        public void SetAudioSrtpKeys(string encKey, string decKey)
        {
            audioSession.AddSrtpKeys(encKey, decKey);
        }

        public void SetVideoSrtpKeys(string encKey, string decKey)
        {
            videoSession.AddSrtpKeys(encKey, decKey);
        }

        /// <summary>
        /// Both presentation sessions get the same key pair because they share the remote endpoint.
        /// </summary>
        public void SetPresentationSrtpKeys(string encKey, string decKey)
        {
            inboundPresentationSession.AddSrtpKeys(encKey, decKey);
            outboundPresentationSession.AddSrtpKeys(encKey, decKey);
        }

        public void AddLocalPresentationStreamSsrc(uint localPresentationSsrc, uint localRtxSsrc)
        {
            if (receiveDescriptionSet)
                throw new InvalidOperationException("Receive description already set");

            if (localPresentationStreamSsrcs == null)
                localPresentationStreamSsrcs = new List<VideoSsrcDesc>();

            localPresentationStreamSsrcs.Add(new VideoSsrcDesc(localPresentationSsrc, localRtxSsrc));
        }
        
        /// <summary>
        /// Only records the descriptions. Nothing is built until SetSendDescription, which throws
        /// unless this has run.
        /// </summary>
        public void SetReceiveDescription(
            RtpAudioReceiveDescription audioRecvDesc,
            RtpVideoReceiveDescription videoRecvDesc,
            RtpVideoReceiveDescription presentationRecvDesc)
        {
            if (receiveDescriptionSet)
                throw new InvalidOperationException("Receive description already set");

            receiveDescriptionSet = true;
            AudioRecvDesc = audioRecvDesc;
            VideoRecvDesc = videoRecvDesc;
            PresentationRecvDesc = presentationRecvDesc;
        }

        /// <summary>
        /// Must be called before SetSendDescription. Reusing a remote media SSRC for any stream
        /// makes Dictionary.Add throw ArgumentException, and by then the pair has already been
        /// appended to the stream's list.
        /// </summary>
        public void AddRemoteVideoStreamSsrc(int streamIdx, uint remoteVideoSsrc, uint remoteRtxSsrc)
        {
            if (sendDescriptionSet)
                throw new InvalidOperationException("Send description already set");

            if (remoteVideoStreamSsrcs[streamIdx] == null)
                remoteVideoStreamSsrcs[streamIdx] = new List<VideoSsrcDesc>();

            remoteVideoStreamSsrcs[streamIdx].Add(new VideoSsrcDesc(remoteVideoSsrc, remoteRtxSsrc));
            remoteVideoSsrcToStreamIdxMap.Add(remoteVideoSsrc, streamIdx);
        }

        /// <summary>
        /// The media SSRC of the first pair added here becomes the first presentation input SSRC in
        /// SetupReceive.
        /// </summary>
        public void AddRemotePresentationStreamSsrc(uint remotePresentationSsrc, uint remoteRtxSsrc)
        {
            if (sendDescriptionSet)
                throw new InvalidOperationException("Send description already set");

            if (remotePresentationStreamSsrcs == null)
                remotePresentationStreamSsrcs = new List<VideoSsrcDesc>();

            remotePresentationStreamSsrcs.Add(new VideoSsrcDesc(remotePresentationSsrc, remoteRtxSsrc));
        }

        /// <summary>
        /// This is the only call that builds media. The flag is set before SetupReceive and
        /// SetupSend run, so if either of them throws, a second call fails with "already set".
        /// </summary>
        public void SetSendDescription(
            int sessionBandwidthKbps,
            RtpAudioSendDescription audioSendDesc,
            RtpVideoSendDescription videoSendDesc,
            RtpVideoSendDescription presentationSendDesc)
        {
            if (!receiveDescriptionSet)
                throw new InvalidOperationException("Receive description not set");

            if (sendDescriptionSet)
                throw new InvalidOperationException("Send description already set");

            sendDescriptionSet = true;
            AudioSendDesc = audioSendDesc;
            VideoSendDesc = videoSendDesc;
            PresentationSendDesc = presentationSendDesc;

            SetupReceive();
            SetupSend(sessionBandwidthKbps);
        }

        /// <summary>
        /// The codec comes from the send description. Audio connects at ConnectionPoint.Encode,
        /// while video and presentation connect at ConnectionPoint.Display.
        /// </summary>
        public void ConnectAudioOutput(IInputHandle input)
        {
            if (!sendDescriptionSet)
                throw new InvalidOperationException("Send description not set");

            audioOutput.AudioConnect(input, AudioSendDesc.Codec, ConnectionPoint.Encode);
        }

        /// <summary>
        /// outputIdx indexes the outputs that SetupSend created, one per local video stream.
        /// </summary>
        public void ConnectVideoOutput(int outputIdx, IInputHandle input)
        {
            if (!sendDescriptionSet)
                throw new InvalidOperationException("Send description not set");

            videoOutputs[outputIdx].VideoConnect(input, VideoSendDesc.Codec, ConnectionPoint.Display);
        }

        public void ConnectPresentationOutput(IInputHandle input)
        {
            if (!sendDescriptionSet)
                throw new InvalidOperationException("Send description not set");

            presentationOutput.VideoConnect(input, PresentationSendDesc.Codec, ConnectionPoint.Display);
        }

        /// <summary>
        /// Sends on the video session with the stream's first local SSRC and the caller's tag as
        /// Msi. It needs SetSendDescription to have set VideoSendDesc, and at least one local SSRC
        /// for streamIdx.
        /// </summary>
        public void SendVideoVsr(int streamIdx, uint tag, IImmutableList<VsrEntry> vsrEntries)
        {
            var vsr = CreateVsr(
                localVideoStreamSsrcs[streamIdx][0].Ssrc,
                tag,
                VideoSendDesc.PayloadType,
                vsrEntries);

            LogSentVsr(vsr, "video");
            videoSession.SendVsr(vsr);
        }

        /// <summary>
        /// Uses the first local presentation SSRC and the fixed tag uint.MaxValue - 1. It sends on
        /// the inbound presentation session, not the outbound one.
        /// </summary>
        public void SendPresentationVsr(IImmutableList<VsrEntry> vsrEntries)
        {
            var vsr = CreateVsr(
                localPresentationStreamSsrcs[0].Ssrc,
                uint.MaxValue - 1,
                PresentationSendDesc.PayloadType,
                vsrEntries);

            LogSentVsr(vsr, "presentation");
            inboundPresentationSession.SendVsr(vsr);
        }

        protected override void Dispose(bool disposing)
        {
            mainPmxParticipant.Dispose();
            outboundPresentationPmxParticipant.Dispose();
            portPairAllocator.FreePortPair(audioBasePort);
            portPairAllocator.FreePortPair(videoBasePort);
            portPairAllocator.FreePortPair(presentationBasePort);
        }

        /// <summary>
        /// Converts gateway entries into engine entries. It adds the payload type to each entry and
        /// narrows width and height to ushort. ssrc names the sender, and msi carries the tag.
        /// </summary>
        private static Vsr CreateVsr(uint ssrc, uint msi, byte payloadType, IImmutableList<VsrEntry> vsrEntries)
        {
            var vsrEntryList = ImmutableList.ToImmutableList(vsrEntries.Select(vsrEntry => new PmxSharp.VsrEntry(
                payloadType,
                (ushort)vsrEntry.MaxWidth,
                (ushort)vsrEntry.MaxHeight,
                vsrEntry.MinBps,
                vsrEntry.Fps)));

            return new Vsr(ssrc, msi, vsrEntryList);
        }

        /// <summary>
        /// Formats each entry with the invariant culture, so Fps always prints with a dot as the
        /// decimal separator whatever the server locale.
        /// </summary>
        private static string VsrEntriesToString(IImmutableList<PmxSharp.VsrEntry> entries)
        {
            return LoggingUtil.GetCollectionLogString(entries, "  ", true, entry => string.Format(
                CultureInfo.InvariantCulture,
                "{{ MaxWidth={0}, MaxHeight={1}, MinBps={2}, Fps={3} }}",
                entry.MaxWidth, entry.MaxHeight, entry.MinBps, entry.Fps));
        }
        
        private void SetupReceive()
        {
            audioSession.AddInputCodec(AudioRecvDesc.Codec, (byte) AudioRecvDesc.PayloadType);
            audioInput = audioSession.AddInput(MediaType.Audio, null);
            audioInput.EnableStudioSound(false);
            audioInput.DisableVad(true);

            videoSession.AddInputCodec(VideoRecvDesc.Codec, (byte) VideoRecvDesc.PayloadType);
            // Video input SSRCs start at the first SSRC of remote stream 0, or at 0 when none was
            // added, and step by 2. With a first SSRC of 1000 and three inputs they are 1000, 1002
            // and 1004. SSRCs added for other streams are not read here.
            uint videoInputSsrc = remoteVideoStreamSsrcs.FirstOrDefault()?.FirstOrDefault()?.Ssrc ?? 0;
            for (uint i = 0; i < videoInputs.Length; ++i)
            {
                uint ssrc = videoInputSsrc + i * 2;
                Logger.Debug(logOp => logOp.Message("Add RTP input to video session").Add("ssrc", ssrc));
                videoInputs[(int)i] = videoSession.AddInput(MediaType.Video, ssrc);
                videoInputs[(int)i].SetParsedPerfectStream(enable: true);
                videoInputs[(int)i].DisableDecoder(true);
            }

            inboundPresentationSession.AddInputCodec(PresentationRecvDesc.Codec, (byte) PresentationRecvDesc.PayloadType);
            outboundPresentationSession.AddInputCodec(PresentationSendDesc.Codec, (byte) PresentationSendDesc.PayloadType);
            // Presentation inputs follow the same step-by-2 scheme from the first remote
            // presentation SSRC. There is no fallback as for video: without
            // AddRemotePresentationStreamSsrc the list is null, and this throws
            // NullReferenceException.
            uint presentationInputSsrc = remotePresentationStreamSsrcs[0].Ssrc;
            for (uint i = 0; i < presentationInputs.Length; ++i)
            {
                uint ssrc = presentationInputSsrc + i * 2;
                Logger.Debug(logOp => logOp.Message("Add RTP input to presentation session").Add("ssrc", ssrc));
                presentationInputs[(int)i] = inboundPresentationSession.AddInput(MediaType.Video, ssrc);
                presentationInputs[(int)i].SetParsedPerfectStream(enable: true);
                presentationInputs[(int)i].DisableDecoder(true);
            }

            // Only the video session gets a VSR callback, so incoming VSRs reach OnVsrReceived for
            // video alone.
            videoSession.SetVsrCallback(OnVsrReceived);
        }

        private void SetupSend(int sessionBandwidthKbps)
        {
            // The session-wide cap goes on each participant, and each session gets its own cap
            // from its send description.
            mainPmxParticipant.SetMaxTxKbps(sessionBandwidthKbps);
            audioSession.SetMaxTxKbps(AudioSendDesc.BandwidthKbps);
            videoSession.SetMaxTxKbps(VideoSendDesc.BandwidthKbps);
            outboundPresentationPmxParticipant.SetMaxTxKbps(sessionBandwidthKbps);

            outboundPresentationSession.SetMaxTxKbps(PresentationSendDesc.BandwidthKbps);
            // The pacing rate is twice the presentation bandwidth in bits per second: 1500 kbps
            // gives 1500 * 1000 * 2 = 3,000,000.
            outboundPresentationSession.SetPacingStrategy(PacingStrategy.BitRate, (uint)(PresentationSendDesc.BandwidthKbps * 1000 * 2));

            audioSession.AddOutputCodec(AudioSendDesc.Codec, (byte) AudioSendDesc.PayloadType);
            audioOutput = audioSession.AddOutput(MediaType.Audio, null);
            audioOutput.SetTagToCsrc(true);

            videoSession.AddOutputCodec(VideoSendDesc.Codec, (byte) VideoSendDesc.PayloadType);
            // For each output i, localVideoStreamSsrcs[i] must be non-empty and
            // remoteVideoStreamSsrcs[i] non-null, or this loop throws. RTX receive mappings use
            // the receive payload types and RTX send mappings use the send payload types, for
            // every pair added to the stream.
            for (int i = 0; i < videoOutputs.Length; ++i)
            {
                videoOutputs[i] = videoSession.AddOutput(MediaType.Video, localVideoStreamSsrcs[i][0].Ssrc);
                videoOutputs[i].SetTagToCsrc(true);

                foreach (var remoteSsrcDesc in remoteVideoStreamSsrcs[i])
                    videoSession.AddRtxRecv(
                        VideoRecvDesc.PayloadType,
                        VideoRecvDesc.RtxPayloadType,
                        remoteSsrcDesc.Ssrc,
                        remoteSsrcDesc.RtxSsrc);

                foreach (var localSsrcDesc in localVideoStreamSsrcs[i])
                    videoSession.AddRtxSend(
                        VideoSendDesc.PayloadType,
                        VideoSendDesc.RtxPayloadType,
                        localSsrcDesc.Ssrc,
                        localSsrcDesc.RtxSsrc);
            }

            outboundPresentationSession.AddOutputCodec(PresentationSendDesc.Codec, (byte)PresentationSendDesc.PayloadType);
            // Needs at least one local presentation SSRC; entry 0 becomes the output SSRC.
            presentationOutput = outboundPresentationSession.AddOutput(MediaType.Video, localPresentationStreamSsrcs[0].Ssrc);
            presentationOutput.SetTagToCsrc(true);

            // Both presentation sessions get identical RTX mappings for all remote and all local
            // presentation pairs.
            foreach (var session in new[]{inboundPresentationSession, outboundPresentationSession})
            {
                foreach (var remoteSsrcDesc in remotePresentationStreamSsrcs)
                    session.AddRtxRecv(
                        PresentationRecvDesc.PayloadType,
                        PresentationRecvDesc.RtxPayloadType,
                        remoteSsrcDesc.Ssrc,
                        remoteSsrcDesc.RtxSsrc);

                foreach (var localSsrcDesc in localPresentationStreamSsrcs)
                    session.AddRtxSend(
                        PresentationSendDesc.PayloadType,
                        PresentationSendDesc.RtxPayloadType,
                        localSsrcDesc.Ssrc,
                        localSsrcDesc.RtxSsrc);
            }
        }

        private void LogSentVsr(Vsr vsr, string type)
        {
            Logger.Debug(logOp => logOp.Message($"Sent {type} VSR")
                .Add("Tag", vsr.Msi)
                .Add("NumEntries", vsr.Entries.Count)
                .Add("Entries", VsrEntriesToString(vsr.Entries)));
        }

        /// <summary>
        /// The indexer lookup relies on OnVsrReceived having checked the SSRC first. With an
        /// unknown SSRC it would throw KeyNotFoundException.
        /// </summary>
        private void LogReceivedVsr(Vsr vsr)
        {
            int streamIdx = remoteVideoSsrcToStreamIdxMap[vsr.Ssrc];
            Logger.Debug(logOp => logOp.Message("Received VSR")
                .Add("Ssrc", vsr.Ssrc)
                .Add("StreamIdx", streamIdx)
                .Add("Tag", vsr.Msi)
                .Add("NumEntries", vsr.Entries.Count)
                .Add("Entries", VsrEntriesToString(vsr.Entries)));
        }

        /// <summary>
        /// Converts engine entries back into gateway entries, dropping their payload type. It then
        /// raises VsrReceived with the mapped stream index and the Msi as tag. Handlers run
        /// synchronously on the thread that delivers the callback.
        /// </summary>
        private void OnVsrReceived(Vsr vsr)
        {
            // Called on a media engine thread: a VSR for a stream we don't know is logged, not thrown.
            if (!remoteVideoSsrcToStreamIdxMap.TryGetValue(vsr.Ssrc, out int streamIdx))
            {
                Logger.Warn(logOp => logOp.Message("Received VSR for unknown SSRC").Add("Ssrc", vsr.Ssrc));
                return;
            }

            LogReceivedVsr(vsr);

            var vsrEntries = ImmutableList.ToImmutableList(vsr.Entries.Select(pmxVsrEntry => new VsrEntry(
                pmxVsrEntry.MaxWidth,
                pmxVsrEntry.MaxHeight,
                pmxVsrEntry.MinBps,
                pmxVsrEntry.Fps)));
            var args = new VsrReceivedEventArgs(streamIdx, vsr.Msi, vsrEntries);
            VsrReceived?.Invoke(this, args);
        }
    }
}
