using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Quabelix.PmxSharp;
using Xunit;

namespace Quabelix.Tests
{
    public class MediaTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public async Task PmxMovesDatagramsToConnectedDataOutputAndPushedDataOutAsDatagrams()
        {
            using (var far = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var root = new PmxRootFactory().Create())
            {
                var farPort = ((IPEndPoint)far.Client.LocalEndPoint).Port;
                var rtpSession = root.CreateParticipant().CreateRtpSession();
                var localPort = BindFreePortPair(rtpSession, farPort);
                var rtpInput = rtpSession.AddInput(MediaType.Audio, null);
                var rtpOutput = rtpSession.AddOutput(MediaType.Audio, null);

                var dataSession = root.CreateParticipant().CreateDataSession();
                var dataInput = dataSession.AddInput("audio/x-raw");
                var dataOutput = dataSession.AddOutput("audio/x-raw,format=S16LE,rate=16000,channels=1");
                var received = new TaskCompletionSource<(byte[] Data, string Caps)>();
                dataOutput.DataReceived += (sender, e) =>
                {
                    var data = new byte[e.Size];
                    Marshal.Copy(e.Data, data, 0, e.Size);
                    received.TrySetResult((data, e.CapsString));
                };
                dataOutput.AudioConnect(rtpInput, Codec.Pcm, ConnectionPoint.Mixing);
                rtpOutput.AudioConnect(dataInput, Codec.Opus, ConnectionPoint.Encode);

                var datagram = RtpPacket(ssrc: 0x1234, payload: 7);
                await far.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, localPort));
                var delivered = await WithTimeout(received.Task);
                Assert.Equal(datagram, delivered.Data);
                Assert.Equal("audio/x-raw,format=S16LE,rate=16000,channels=1", delivered.Caps);

                var pushed = new byte[] { 1, 2, 3, 4, 5 };
                dataInput.PushData(pushed, "audio/x-raw,format=S16LE,rate=16000,channels=1", tags: new uint[] { 9 });
                var sent = await WithTimeout(far.ReceiveAsync());
                Assert.Equal(pushed, sent.Buffer);
                Assert.Equal(localPort, sent.RemoteEndPoint.Port);
            }
        }

        private static byte[] RtpPacket(uint ssrc, byte payload) =>
            new byte[] { 0x80, 96, 0, 1, 0, 0, 0, 0 }
                .Concat(BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)ssrc)))
                .Concat(Enumerable.Repeat(payload, 160))
                .ToArray();

        /// <summary>
        /// Binds the session to the first free even/odd port pair from 40000 on, sending to farPort.
        /// </summary>
        private static int BindFreePortPair(IRtpSession session, int farPort)
        {
            var remote = new RtpPortPair(new RtpPort(IPAddress.Loopback, farPort), new RtpPort(IPAddress.Loopback, farPort + 1));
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
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Timeout)));
            return await task;
        }
    }
}
