/*
 * Exercises the media bridge end to end over loopback UDP. McuEnd gives the MCU side six sockets
 * and CreateRtpParticipant sets up an RtpMediaParticipant against them. The first test links that
 * participant through an AppMediaParticipant and RtpToAppMediaCall to a Teams meeting media
 * session, then checks that MCU audio and video come back unchanged and that the MCU is sent VSRs
 * for video and presentation layers. Other tests check pmx RTP and data sessions directly, the
 * SSRC-to-stream mapping of VSRs from the MCU, the H.264 format table and the port-pair allocator.
 * Packets are built and parsed by hand in the helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Quabelix.Gateway.Media;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Logging;
using Quabelix.PmxSharp;
using Quabelix.TeamsSDK.Media;
using Quabelix.Util.Mem;
using Xunit;
using SkypeVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat;
using VsrEntry = Quabelix.Gateway.Media.Pmx.VsrEntry;

namespace Quabelix.Tests
{
    /// <summary>
    /// The media bridge: PmxSharp over the pmx stand-in (libpmx.so), the gateway's RTP and app
    /// participants, and the Teams media session over the Teams media stand-in. Each "MCU" end is a
    /// UDP socket on 127.0.0.1; VSRs travel in the pmx stand-in's RTCP APP form (stubs/pmx/pmx.c).
    /// </summary>
    [Collection(StandIns.TeamsCollection)]
    public class MediaTests
    {
        /// <summary>
        /// Base of the MCU's video SSRCs. Tile i uses 0x10000 + 100·i and simulcast layer l of tile
        /// 0 uses 0x10000 + 2·l, so tile 1 is 0x10064 and layer 1 is 0x10002.
        /// </summary>
        private const uint McuVideoSsrc = 0x10000;
        private const uint McuPresentationSsrc = 0x20000;
        /// <summary>
        /// Shared deadline for WithTimeout and for the resend loop in Port.SendUntilReceived.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task MediaCallCarriesMcuRtpThroughTeamsMediaAndBack()
        {
            // The using blocks dispose the media platform first, then the pmx root, then the MCU
            // sockets.
            using (var mcu = new McuEnd())
            using (var pmxRoot = new PmxRootFactory().Create())
            using (var mediaPlatform = new MediaPlatform(
                       new MediaPlatformConfig(Guid.NewGuid(), "media.localhost", "00", 8445, 8445, IPAddress.Loopback, 49000, 49100),
                       null, new SkypeBotMediaPlatform()))
            {
                // The session gets two video receive sockets, up to four send streams each for
                // video and presentation, and no 1080p.
                var teams = new TeamsMeetingMediaSessionFactory(mediaPlatform, NullLogger.Instance)
                    .Create(Guid.NewGuid(), numVideoRecvSockets: 2, maxNumVideoSendStreams: 4, maxNumPresentationSendStreams: 4, allow1080p: false);
                var rtp = CreateRtpParticipant(pmxRoot, mcu, numVideoInputs: 1, numVideoOutputs: 1);
                var app = new AppMediaParticipant(pmxRoot, new NativeMemoryPoolFactory().Create(), 1, 1, 1, false);
                var call = new RtpToAppMediaCall(rtp, app, NullLogger.Instance);
                // The session gets the call's callee endpoint only after Connect, and is told it
                // may receive once tag 7 maps to MSIs 1007 and 2007. The video check below depends
                // on that mapping for tag 7.
                call.Connect();
                teams.SetAppMediaEndpoint((IAppMediaEndpoint)call.CalleeMediaEndpoint);
                teams.UpdateTagToMsiMap(ImmutableDictionary<uint, ParticipantMsiDesc>.Empty.Add(7, new ParticipantMsiDesc(1007, 2007)));
                teams.AppMediaEndpointReadyToReceive();

                // MCU audio -> app participant -> Teams audio socket -> (echo) -> audio streamer -> MCU.
                var audio = RtpPacket(0x1234, 0xA1);
                // Resends until the echo comes back, since media passes only once the Teams
                // sockets are active. The echo must be byte-identical to what was sent.
                var echoedAudio = await mcu.Audio.SendUntilReceived(audio, rtp.LocalPublicAudioPorts.Rtp.Port);
                Assert.Equal(audio, echoedAudio);

                // The gateway asks the MCU for the layers Teams prefers, sized from the format table.
                var vsr = await mcu.VideoRtcp.ReceiveVsr();
                Assert.Equal(new[] { (320, 180, 1875u), (640, 360, 30000u), (960, 540, 30000u), (1280, 720, 30000u) }, vsr.Entries);

                // Teams' screen-share socket sends too, so the MCU is asked for the presentation.
                var presentationVsr = await mcu.PresentationRtcp.ReceiveVsr();
                // Four 1920x1080 layers at 30, 7.5, 3.75 and 1.875 fps.
                Assert.Equal(new[] { (1920, 1080, 30000u), (1920, 1080, 7500u), (1920, 1080, 3750u), (1920, 1080, 1875u) }, presentationVsr.Entries);

                // MCU video -> Teams video socket as a 320x180 frame; the MCU's VSR for tag 7 subscribes
                // a Teams receive socket to participant 7's video, whose echo comes back as RTP.
                var mcuVsr = VsrPacket(McuVideoSsrc, 7, (320, 180, 15000u));
                var video = RtpPacket(McuVideoSsrc, 0xB2);
                // The MCU's VSR for tag 7 (320x180 at 15 fps) is resent ahead of every video
                // packet, so it arrives whenever the sockets become active.
                var echoedVideo = await mcu.Video.SendUntilReceived(video, rtp.LocalPublicVideoPorts.Rtp.Port,
                    () => mcu.VideoRtcp.Send(mcuVsr, rtp.LocalPublicVideoPorts.Rtcp.Port));
                Assert.Equal(video, echoedVideo);

                // Both sides are disconnected and disposed before the using blocks dispose the
                // platform and pmx root they were created from.
                call.Disconnect();
                teams.Disconnect();
                teams.Dispose();
                call.Dispose();
            }
        }

        [Fact]
        public async Task PmxMovesDatagramsToConnectedDataOutputAndPushedDataOutAsDatagrams()
        {
            using (var far = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var root = new PmxRootFactory().Create())
            {
                // far has an OS-assigned loopback port; the RTP session sends to it and to the
                // port above.
                var farPort = ((IPEndPoint)far.Client.LocalEndPoint).Port;
                var rtpSession = root.CreateParticipant().CreateRtpSession();
                var localPort = BindFreePortPair(rtpSession, farPort);
                var rtpInput = rtpSession.AddInput(MediaType.Audio, null);
                var rtpOutput = rtpSession.AddOutput(MediaType.Audio, null);

                var dataSession = root.CreateParticipant().CreateDataSession();
                var dataInput = dataSession.AddInput("audio/x-raw");
                var dataOutput = dataSession.AddOutput("audio/x-raw,format=S16LE,rate=16000,channels=1");
                var received = new TaskCompletionSource<(byte[] Data, string Caps)>();
                // DataReceived gives a native pointer and a size, so the bytes are copied into a
                // managed array; only the first delivery is kept.
                dataOutput.DataReceived += (sender, e) =>
                {
                    var data = new byte[e.Size];
                    Marshal.Copy(e.Data, data, 0, e.Size);
                    received.TrySetResult((data, e.CapsString));
                };
                // One link each way: RTP arriving on the local port reaches DataReceived on
                // dataOutput, and data pushed into dataInput leaves through rtpOutput.
                dataOutput.AudioConnect(rtpInput, Codec.Pcm, ConnectionPoint.Mixing);
                rtpOutput.AudioConnect(dataInput, Codec.Opus, ConnectionPoint.Encode);

                var datagram = RtpPacket(0x1234, 7);
                await far.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, localPort));
                var delivered = await WithTimeout(received.Task);
                // The datagram comes out byte for byte, labelled with the data output's caps
                // string.
                Assert.Equal(datagram, delivered.Data);
                Assert.Equal("audio/x-raw,format=S16LE,rate=16000,channels=1", delivered.Caps);

                var pushed = new byte[] { 1, 2, 3, 4, 5 };
                // Five bytes pushed with tag 9 reach the far socket as one datagram sent from the
                // session's RTP port.
                dataInput.PushData(pushed, "audio/x-raw,format=S16LE,rate=16000,channels=1", tags: new uint[] { 9 });
                var sent = await WithTimeout(far.ReceiveAsync());
                Assert.Equal(pushed, sent.Buffer);
                Assert.Equal(localPort, sent.RemoteEndPoint.Port);
            }
        }

        /// <summary>
        /// A VSR from the MCU names the stream by one of its SSRCs (a tile's, or a simulcast layer of
        /// tile 0) and reaches the app side with that stream's index; one for an SSRC the call does
        /// not have is dropped, and the engine thread goes on to deliver the next.
        /// </summary>
        [Theory]
        [InlineData(McuVideoSsrc + 100, 1)]
        [InlineData(McuVideoSsrc + 2, 0)]
        [InlineData(0x999u, null)]
        public async Task VsrFromMcuIsMappedToItsStreamBySsrc(uint ssrc, int? streamIdx)
        {
            using (var mcu = new McuEnd())
            using (var pmxRoot = new PmxRootFactory().Create())
            {
                // Two outputs give MCU tiles 0x10000 and 0x10064, and two inputs add layer 1 of
                // tile 0 at 0x10002. So 0x10064 maps to stream 1, 0x10002 to stream 0, and 0x999
                // to nothing.
                var rtp = CreateRtpParticipant(pmxRoot, mcu, numVideoInputs: 2, numVideoOutputs: 2);
                var received = new TaskCompletionSource<VsrReceivedEventArgs>();
                rtp.VsrReceived += (sender, e) => received.TrySetResult(e);

                mcu.VideoRtcp.Send(VsrPacket(ssrc, 7, (640, 360, 7500u)), rtp.LocalPublicVideoPorts.Rtcp.Port);
                // For the unknown SSRC, a valid VSR for tag 8 on tile 0 follows. Receiving that
                // one shows the first was dropped and delivery carried on.
                if (streamIdx == null)
                    mcu.VideoRtcp.Send(VsrPacket(McuVideoSsrc, 8, (640, 360, 7500u)), rtp.LocalPublicVideoPorts.Rtcp.Port);
                var vsr = await WithTimeout(received.Task);

                Assert.Equal(streamIdx ?? 0, vsr.StreamIdx);
                Assert.Equal(streamIdx == null ? 8u : 7u, vsr.Tag);
                // The single entry is 640x360 at 7.5 fps, from 7500 thousandths.
                Assert.Equal(new VsrEntry(640, 360, 0, 7.5f), vsr.VsrEntries.Single());
                rtp.Dispose();
            }
        }

        /// <summary>
        /// A frame's size and rate, as parsed from the caps, find their Teams send format by value.
        /// </summary>
        [Theory]
        [InlineData(1280, 720, 30, 1, "H264_1280x720_30Fps")]
        [InlineData(320, 180, 15, 8, "H264_320x180_1_875Fps")]
        [InlineData(1920, 1080, 15, 2, "H264_1920x1080_7_5Fps")]
        [InlineData(424, 240, 30, 1, null)]
        public void FormatTableFindsTeamsFormatBySizeAndRate(int width, int height, int fpsN, int fpsD, string format)
        {
            // The expected value is VideoFormat's static field of that name, found by reflection,
            // or null when no format fits. Assert.Same requires the table to return that very
            // instance. 15/8 is 1.875 fps and 15/2 is 7.5 fps; 424x240 has no entry.
            var expected = format == null ? null : (SkypeVideoFormat)typeof(SkypeVideoFormat).GetField(format).GetValue(null);
            Assert.Same(expected, MediaUtilities.Shared.FindH264VideoFormat(width, height, new VideoFrameRate(fpsN, fpsD)));
        }

        [Theory]
        [InlineData(false, 9)]
        [InlineData(true, 10)]
        public void SendFormatsOffer1080pOnlyWhenAllowed(bool allow1080p, int count)
        {
            // Nine formats without 1080p; allowing it adds H264_1920x1080_30Fps as the tenth and
            // last.
            var formats = MediaUtilities.Shared.GetSupportedVideoFormats(allow1080p);
            Assert.Equal(count, formats.Count);
            Assert.Equal(allow1080p, formats.Last() == SkypeVideoFormat.H264_1920x1080_30Fps);
        }

        [Fact]
        public void PortPairsAreLowestFreeEvenPortsAndComeBackWhenFreed()
        {
            // Three pairs from 50000 are 50000, 50002 and 50004, and a fourth request throws. A
            // freed pair is handed out next, being the lowest free one.
            var allocator = new PortPairAllocator(50000, 3);
            Assert.Equal(new ushort[] { 50000, 50002, 50004 }, new[] { allocator.AllocatePortPair(), allocator.AllocatePortPair(), allocator.AllocatePortPair() });
            Assert.ThrowsAny<Exception>(() => allocator.AllocatePortPair());

            allocator.FreePortPair(50002);
            Assert.Equal(50002, allocator.AllocatePortPair());
        }

        [Theory]
        [InlineData(50001)]
        [InlineData(49998)]
        [InlineData(50006)]
        [InlineData(50002)]
        public void FreeingAPortPairNotHandedOutFails(ushort port)
        {
            // With only 50000 handed out, each of these is refused: 50001 is odd, 49998 is below
            // the range, 50006 is past the last pair 50004, and 50002 is in range but free.
            var allocator = new PortPairAllocator(50000, 3);
            allocator.AllocatePortPair();
            Assert.Throws<InvalidOperationException>(() => allocator.FreePortPair(port));
        }

        [Fact]
        public void PortPairsStartOnAnEvenPort()
        {
            // An odd first port is refused when the allocator is constructed.
            Assert.Throws<InvalidOperationException>(() => new PortPairAllocator(50001, 3));
        }

        /// <summary>
        /// An RTP participant set up as the MCU leg's offer/answer does: one local video SSRC per
        /// output, the MCU's tile SSRCs (100 apart) with tile 0's simulcast layers (2 apart), and the
        /// MCU's ports.
        /// </summary>
        private static RtpMediaParticipant CreateRtpParticipant(IPmxRoot pmxRoot, McuEnd mcu, int numVideoInputs, int numVideoOutputs)
        {
            // The participant takes its own port pairs from an allocator starting at 46000 with
            // room for 64, and both addresses are loopback.
            var rtp = new RtpMediaParticipant(pmxRoot, numVideoInputs, numVideoOutputs, 1,
                IPAddress.Loopback, IPAddress.Loopback, new PortPairAllocator(46000, 64));
            // Output i sends from SSRCs 5000 + 100·i and 5001 + 100·i.
            for (var i = 0; i < numVideoOutputs; i++)
                rtp.AddLocalVideoStreamSsrc(i, 5000 + (uint)i * 100, 5001 + (uint)i * 100);
            rtp.AddLocalPresentationStreamSsrc(6000, 6001);
            rtp.SetReceiveDescription(
                new RtpAudioReceiveDescription(Codec.Opus, RtpPayloadType.dynamic96),
                new RtpVideoReceiveDescription(Codec.H264, RtpPayloadType.dynamic97, RtpPayloadType.dynamic98),
                new RtpVideoReceiveDescription(Codec.H264, RtpPayloadType.dynamic99, RtpPayloadType.dynamic100));
            // Remote tiles are added once per output; layers are added once per extra input, all
            // on stream 0, so a single input adds none.
            for (var i = 0; i < numVideoOutputs; i++)
                rtp.AddRemoteVideoStreamSsrc(i, McuVideoSsrc + (uint)i * 100, McuVideoSsrc + (uint)i * 100 + 1);
            for (uint layer = 1; layer < numVideoInputs; layer++)
                rtp.AddRemoteVideoStreamSsrc(0, McuVideoSsrc + layer * 2, McuVideoSsrc + layer * 2 + 1);
            rtp.AddRemotePresentationStreamSsrc(McuPresentationSsrc, McuPresentationSsrc + 1);
            rtp.SetSendDescription(4160,
                new RtpAudioSendDescription(64, Codec.Opus, RtpPayloadType.dynamic96),
                new RtpVideoSendDescription(2048, Codec.H264, RtpPayloadType.dynamic97, RtpPayloadType.dynamic98),
                new RtpVideoSendDescription(2048, Codec.H264, RtpPayloadType.dynamic99, RtpPayloadType.dynamic100));
            // Each remote pair is an MCU RTP socket with its own separately bound RTCP socket, so
            // the two ports need not be adjacent.
            rtp.SetRemoteAudioPorts(mcu.Ports(mcu.Audio, mcu.AudioRtcp));
            rtp.SetRemoteVideoPorts(mcu.Ports(mcu.Video, mcu.VideoRtcp));
            rtp.SetRemotePresentationPorts(mcu.Ports(mcu.Presentation, mcu.PresentationRtcp));
            return rtp;
        }

        /// <summary>
        /// A 172-byte packet: a fixed 8-byte header, the SSRC in network order at bytes 8–11, then
        /// 160 copies of payload. Echoes are compared against it whole.
        /// </summary>
        private static byte[] RtpPacket(uint ssrc, byte payload) =>
            new byte[] { 0x80, 96, 0, 1, 0, 0, 0, 0 }.Concat(BigEndian(ssrc)).Concat(Enumerable.Repeat(payload, 160)).ToArray();

        /// <summary>
        /// Builds a 36-byte packet whose second byte is 204, the form ReceiveVsr parses. It holds
        /// the SSRC at byte 4, the letters PVSR, the MSI at 12, an entry count of 1 at 16, and one
        /// 16-byte entry at 20. That entry has width at +2, height at +4 and thousandths of fps at
        /// +12. The 8 in byte 3 is the length in 32-bit words minus one (36 / 4 − 1).
        /// </summary>
        private static byte[] VsrPacket(uint ssrc, uint msi, (int Width, int Height, uint MilliFps) entry)
        {
            var body = BigEndian(ssrc).Concat(new[] { (byte)'P', (byte)'V', (byte)'S', (byte)'R' })
                .Concat(BigEndian(msi)).Concat(BigEndian(1))
                .Concat(new byte[] { 97, 0, (byte)(entry.Width >> 8), (byte)entry.Width, (byte)(entry.Height >> 8), (byte)entry.Height, 0, 0 })
                .Concat(BigEndian(0)).Concat(BigEndian(entry.MilliFps));
            return new byte[] { 0x80, 204, 0, 8 }.Concat(body).ToArray();
        }

        /// <summary>
        /// Swapping to network order before BitConverter gives the bytes most significant first on
        /// any host; the int casts carry values above int.MaxValue unchanged.
        /// </summary>
        private static IEnumerable<byte> BigEndian(uint value) => BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)value));

        /// <summary>
        /// Binds the session to the first free even/odd port pair from 40000 on, sending to farPort.
        /// </summary>
        private static int BindFreePortPair(IRtpSession session, int farPort)
        {
            // The far end is farPort for RTP and farPort + 1 for RTCP.
            var remote = new RtpPortPair(new RtpPort(IPAddress.Loopback, farPort), new RtpPort(IPAddress.Loopback, farPort + 1));
            // Tries even ports 40000, 40002 and so on, treating InvalidOperationException from
            // SetPorts as a taken pair. The filter lets the exception escape once port reaches
            // 40100, so at most 51 pairs are tried.
            for (var port = 40000; ; port += 2)
            {
                try
                {
                    session.SetPorts(new RtpPortPair(new RtpPort(IPAddress.Loopback, port), new RtpPort(IPAddress.Loopback, port + 1)), remote);
                    return port;
                }
                catch (InvalidOperationException) when (port < 40100)
                {
                }
            }
        }

        private static async Task<T> WithTimeout<T>(Task<T> task)
        {
            // Fails through Assert.Same if the delay finishes first, then awaits the task for its
            // result or exception.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Timeout)));
            return await task;
        }

        /// <summary>
        /// The MCU's side of a call: a UDP socket on 127.0.0.1 for each RTP and RTCP port.
        /// </summary>
        private sealed class McuEnd : IDisposable
        {
            /// <summary>
            /// Each socket binds its own OS-assigned loopback port as soon as it is constructed.
            /// </summary>
            public Port Audio { get; } = new Port();
            public Port AudioRtcp { get; } = new Port();
            public Port Video { get; } = new Port();
            public Port VideoRtcp { get; } = new Port();
            public Port Presentation { get; } = new Port();
            public Port PresentationRtcp { get; } = new Port();

            public RtpPortPair Ports(Port rtp, Port rtcp) =>
                new RtpPortPair(new RtpPort(IPAddress.Loopback, rtp.Number), new RtpPort(IPAddress.Loopback, rtcp.Number));

            public void Dispose()
            {
                foreach (var port in new[] { Audio, AudioRtcp, Video, VideoRtcp, Presentation, PresentationRtcp })
                    port.Client.Dispose();
            }
        }

        private sealed class Port
        {
            /// <summary>
            /// Port 0 lets the OS choose a free port; Number reads the chosen one back.
            /// </summary>
            public UdpClient Client { get; } = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            public int Number => ((IPEndPoint)Client.Client.LocalEndPoint).Port;

            public void Send(byte[] datagram, int toPort) => Client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, toPort));

            /// <summary>
            /// Sends the datagram (after the extra step) every 100 ms until one comes back; media
            /// flows only once the Teams sockets report Active.
            /// </summary>
            public async Task<byte[]> SendUntilReceived(byte[] datagram, int toPort, Action before = null)
            {
                // The receive starts before the first send, so an echo cannot arrive unobserved
                // between sends.
                var receive = Client.ReceiveAsync();
                var deadline = DateTime.UtcNow + Timeout;
                while (!receive.IsCompleted && DateTime.UtcNow < deadline)
                {
                    // before runs ahead of each send, so its own datagram is repeated just as
                    // often.
                    before?.Invoke();
                    Send(datagram, toPort);
                    await Task.WhenAny(receive, Task.Delay(100));
                }

                // If the deadline passes first, WithTimeout gives the still-pending receive one
                // more Timeout before failing.
                return (await WithTimeout(receive)).Buffer;
            }

            /// <summary>
            /// The next VSR that asks for at least one layer.
            /// </summary>
            public async Task<(uint Ssrc, (int, int, uint)[] Entries)> ReceiveVsr()
            {
                // Skips every datagram whose second byte is not 204 or whose entry count at byte
                // 16 is zero. Returns the SSRC at byte 4 with each entry's width, height and
                // thousandths of fps.
                while (true)
                {
                    var packet = (await WithTimeout(Client.ReceiveAsync())).Buffer;
                    // Reads the big-endian 32-bit value at offset as unsigned.
                    uint At(int offset) => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(packet, offset));
                    var entries = Enumerable.Range(0, packet[1] == 204 ? (int)At(16) : 0)
                        .Select(i => 20 + 16 * i)
                        .Select(e => (packet[e + 2] << 8 | packet[e + 3], packet[e + 4] << 8 | packet[e + 5], At(e + 12)))
                        .ToArray();
                    if (entries.Length > 0)
                        return (At(4), entries);
                }
            }
        }
    }
}
