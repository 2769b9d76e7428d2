/*
 * Connects an application to a PMX participant through three data sessions, one each for audio,
 * video and presentation. The constructor adds inputs and outputs to these sessions. The app's
 * Send methods push byte arrays into the inputs, each with a caps string that describes the
 * format. When an output receives data, its DataReceived callback copies the native buffer into a
 * rented memory pool object and raises AudioMediaReceived, VideoMediaReceived or
 * PresentationMediaReceived. Video and presentation callbacks read width, height and frame rate
 * from the buffer's caps, and drop buffers whose caps lack them. Dictionaries filled in the
 * constructor map each input or output back to its array index, because one handler serves every
 * stream of a kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using Quabelix.Logging;
using Quabelix.Logging.NLog;
using Quabelix.PmxSharp;
using Quabelix.Util;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class AppMediaParticipant :
        ThreadSafeDisposable,
        IAppMediaConnector
    {
        // Caps defineing audio and video data to/from app
        private const string FromAppAudioCapsString =
            "audio/x-raw";
        /// <summary>
        /// The audio delivered to the app is fixed at mono 16-bit little-endian at 16 kHz.
        /// OnAudioReceived hardcodes the same 16000 rate, so changing one requires changing the
        /// other.
        /// </summary>
        private const string ToAppAudioCapsString =
            "audio/x-raw,format=S16LE,rate=16000,channels=1";
        /// <summary>
        /// All three video caps ask for an H.264 byte stream with one complete access unit per
        /// buffer.
        /// </summary>
        private const string ToAppVideoCapsString =
            "video/x-h264,stream-format=byte-stream,alignment=au";
        private const string FromAppVideoCapsString =
            "video/x-h264,stream-format=byte-stream,alignment=au";
        private const string FromAppVbssCapsString =
            "video/x-h264,stream-format=byte-stream,alignment=au";

        // Memory pool used for events
        private readonly INativeMemoryPool memoryPool;

        /// <summary>
        /// Owns all sessions, inputs and outputs created below, and is disposed last in Dispose.
        /// </summary>
        private readonly IParticipant pmxParticipant;

        private readonly IDataSession audioSession;
        private readonly IDataSession videoSession;
        private readonly IDataSession presentationSession;

        private readonly IDataInput audioInput;
        private readonly IDataOutput audioOutput;
        /// <summary>
        /// These arrays are sized from the constructor counts. Stream indices passed to the Send,
        /// Connect and key frame methods index them directly, so an index outside 0..count-1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private readonly IDataInput[] videoInputs;
        private readonly IDataOutput[] videoOutputs;
        private readonly IDataInput presentationInput;
        private readonly IDataOutput[] presentationOutputs;
        
        /// <summary>
        /// Reverse lookups from handle to array index. They are needed because each event handler
        /// is shared by every stream of its kind and only receives the sender. They are filled once
        /// in the constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<IDataInput, int> videoInputIdxMap =
            new Dictionary<IDataInput, int>();
        private readonly Dictionary<IDataOutput, int> videoOutputIdxMap =
            new Dictionary<IDataOutput, int>();
        private readonly Dictionary<IDataOutput, int> presentationOutputIdxMap =
            new Dictionary<IDataOutput, int>();

        /// <summary>
        /// Running totals, used only to log every 100th video buffer and every 20th presentation
        /// buffer.
        /// </summary>
        private int numVideoBuffers = 0;
        private int numPresentationBuffers = 0;

        // Regex for extracting from caps
        private static readonly Regex RegexWidthFromCapsString =
            new Regex(@"width=\(int\)(\d+)", RegexOptions.Compiled);
        private static readonly Regex RegexHeightFromCapsString =
            new Regex(@"height=\(int\)(\d+)", RegexOptions.Compiled);
        private static readonly Regex RegexFrameRateFromCapsString =
            new Regex(@"framerate=\(fraction\)(\d+)/(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Builds audio first, then video inputs, video outputs and presentation, in that order. A
        /// count of zero yields an empty array, so any index-based call for that kind throws.
        /// </summary>
        public AppMediaParticipant(
            IPmxRoot pmxRoot,
            INativeMemoryPool memoryPool,
            int numVideoInputStreams,
            int numVideoOutputStreams,
            int numPresentationOutputStreams,
            bool enableStudioSound)
        {
            Logger = new PexNLogLogger(
                NLog.LogManager.GetLogger(this.GetType().FullName));

            this.memoryPool = memoryPool;

            pmxParticipant = pmxRoot.CreateParticipant();

            audioSession = pmxParticipant.CreateDataSession();
            videoSession = pmxParticipant.CreateDataSession();
            presentationSession = pmxParticipant.CreateDataSession();

            // Create a single inout for passing audio to/from app.
            audioInput = audioSession.AddInput(FromAppAudioCapsString);
            audioInput.EnableStudioSound(enableStudioSound);
            audioOutput = audioSession.AddOutput(ToAppAudioCapsString);
            audioOutput.DataReceived += OnAudioReceived;

            // Create in/out for video streams
            videoInputs = new IDataInput[numVideoInputStreams];
            // Each input is registered under its index so OnVideoKeyUnitRequest can tell which
            // stream asked for a key unit. Dictionary.Add would throw if a session returned the
            // same handle twice.
            for (int i = 0; i < numVideoInputStreams; i++)
            {
                videoInputs[i] = videoSession.AddInput(FromAppVideoCapsString);
                videoInputIdxMap.Add(videoInputs[i], i);

                // App is sending raw H264 that we should packetize
                // and therefore need to set the bypass decoder caps
                videoInputs[i].DisableDecoder(true);
                videoInputs[i].KeyUnitRequest += OnVideoKeyUnitRequest;
            }

            videoOutputs = new IDataOutput[numVideoOutputStreams];
            for (int i = 0; i < numVideoOutputStreams; i++)
            {
                videoOutputs[i] = videoSession.AddOutput(ToAppVideoCapsString);
                videoOutputIdxMap.Add(videoOutputs[i], i);
                videoOutputs[i].DataReceived += OnVideoReceived;
            }

            // Create in/out for presentation stream
            presentationInput = presentationSession.AddInput(FromAppVbssCapsString);
            presentationInput.DisableDecoder(true);
            presentationInput.KeyUnitRequest += OnPresentationKeyUnitRequest;

            presentationOutputs = new IDataOutput[numPresentationOutputStreams];
            for (int i = 0; i < numPresentationOutputStreams; i++)
            {
                presentationOutputs[i] = presentationSession.AddOutput(ToAppVideoCapsString);
                presentationOutputIdxMap.Add(presentationOutputs[i], i);
                presentationOutputs[i].DataReceived += OnPresentationReceived;
            }
        }

        public event EventHandler<AppAudioMediaReceivedEventArgs> AudioMediaReceived;
        public event EventHandler<AppVideoMediaReceivedEventArgs> VideoMediaReceived;
        public event EventHandler<AppVideoMediaReceivedEventArgs> PresentationMediaReceived;
        public event EventHandler<AppVideoKeyUnitRequestEventArgs> VideoKeyUnitRequest;
        public event EventHandler<EventArgs> PresentationKeyUnitRequest;
        public event EventHandler<VsrReceivedEventArgs> VsrReceived;
        public event AppVsrSentEventHandler VideoVsrSent;
        public event AppVsrSentEventHandler PresentationVsrSent;

        public int NumVideoInputStreams => videoInputs.Length;
        public int NumVideoOutputs => videoOutputs.Length;
        public int NumPresentationOutputs => presentationOutputs.Length;

        public IInputHandle AudioInput => audioInput;
        /// <summary>
        /// Array.AsReadOnly wraps the array without copying, so callers see the same handles but
        /// cannot replace them. A new wrapper is made on every access.
        /// </summary>
        public IReadOnlyList<IInputHandle> VideoInputs => Array.AsReadOnly(videoInputs);
        public IInputHandle PresentationInput => presentationInput;

        private ILogger Logger { get; }

        /// <summary>
        ///   Sends raw audio buffer to app
        /// </summary>
        /// <param name="data">The raw audio data.</param>
        /// <param name="sampleRate">The sample rate.</param>
        /// <param name="tags">The list of tags. Optional.</param>
        public void SendRawAudioBuffer(byte[] data, int sampleRate, uint[] tags = null)
        {
            // Caps are built per call so each buffer carries its own rate. For example, sampleRate
            // 48000 gives rate=48000 in the string, formatted without culture-specific characters.
            var rawAudioCaps = string.Format(CultureInfo.InvariantCulture, "audio/x-raw,format=S16LE,rate={0},channels=1,layout=interleaved", sampleRate);

            audioInput?.PushData(data, rawAudioCaps, tags: tags);
        }

        /// <summary>
        /// Sends H264 video data to app
        /// </summary>
        /// <param name="streamIdx">The stream idx.</param>
        /// <param name="data">The data.</param>
        /// <param name="tag">Optional tag.</param>
        public void SendH264VideoBuffer(int streamIdx, byte[] data, uint? tag = null)
        {
            // A single optional tag becomes a one-element array: tag 7 is passed as {7}, and no
            // tag passes null.
            uint[] tags = tag.HasValue ? new[] { tag.Value } : null;
            videoInputs[streamIdx]?.PushData(data, FromAppVideoCapsString, tags: tags);
        }

        /// <summary>
        /// Sends a H264 formatted buffer to the app.
        /// </summary>
        /// <param name="data">The data.</param>
        public void SendH264PresentationBuffer(byte[] data)
        {
            presentationInput.PushData(data, FromAppVbssCapsString);
        }

        public void ConnectAudioOutput(IInputHandle input)
        {
            // Audio goes through a mixing connection point as PCM, whereas video and presentation
            // outputs connect as H.264 through the TranslatingMux point.
            audioOutput.AudioConnect(input, Codec.Pcm, ConnectionPoint.Mixing);
        }

        public void ConnectVideoOutput(int recvIdx, IInputHandle input)
        {
            videoOutputs[recvIdx].VideoConnect(input, Codec.H264, ConnectionPoint.TranslatingMux);
        }

        public void ConnectPresentationOutput(int recvIdx, IInputHandle input)
        {
            presentationOutputs[recvIdx].VideoConnect(input, Codec.H264, ConnectionPoint.TranslatingMux);
        }

        /// <summary>
        /// The index selects an entry of videoOutputs, the same index space as recvIdx in
        /// ConnectVideoOutput. The key unit request therefore goes out on the output that feeds
        /// video to the app.
        /// </summary>
        public void SendVideoKeyFrameRequest(int sendIdx)
        {
            videoOutputs[sendIdx].RequestKeyUnit();
        }

        public void SendPresentationKeyFrameRequest(int sendIdx)
        {
            presentationOutputs[sendIdx].RequestKeyUnit();
        }

        /// <summary>
        /// The VSR methods do not touch the PMX participant. They only raise the matching event,
        /// and do nothing if no handler is attached.
        /// </summary>
        public void SendVideoVsr(IImmutableList<VsrEntry> vsrEntries)
        {
            VideoVsrSent?.Invoke(vsrEntries);
        }

        public void SendPresentationVsr(IImmutableList<VsrEntry> vsrEntries)
        {
            PresentationVsrSent?.Invoke(vsrEntries);
        }

        public void OnVsrReceived(VsrReceivedEventArgs eventArgs)
        {
            VsrReceived?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handlers are detached before the pool and participant are disposed, so none of them is
        /// still attached when the pool they rent from is released. The same steps run whatever the
        /// value of the disposing flag.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            audioOutput.DataReceived -= OnAudioReceived;

            foreach (var videoOutput in videoOutputs)
                videoOutput.DataReceived -= OnVideoReceived;

            foreach (var presentationOutput in presentationOutputs)
                presentationOutput.DataReceived -= OnPresentationReceived;

            // PmxMediaService creates a new pool for each App leg, so disposing it here affects no
            // other leg created there.
            memoryPool.Dispose();
            pmxParticipant.Dispose();
        }

        /// <summary>
        /// Returns true only when width, height and framerate all match. For "video/x-h264,
        /// width=(int)1280, height=(int)720, framerate=(fraction)30/1" it yields 1280, 720 and
        /// 30/1. If framerate is missing, it returns false with width and height already set and
        /// frameRate left at 0/0.
        /// </summary>
        private static bool ParseVideoCapsString(
            string caps,
            out int width,
            out int height,
            out VideoFrameRate frameRate)
        {
            // Assume failure
            width = 0;
            height = 0;
            frameRate = new VideoFrameRate(0, 0);

            // Parse caps
            var matchWidth = RegexWidthFromCapsString.Match(caps);
            if (!matchWidth.Success)
                return false;
            // NumberStyles.None accepts only the digits the pattern captured. A digit run too
            // large for int makes int.Parse throw OverflowException instead of returning false.
            width = int.Parse(
                matchWidth.Groups[1].Value,
                NumberStyles.None,
                NumberFormatInfo.InvariantInfo);

            var matchHeight = RegexHeightFromCapsString.Match(caps);
            if (!matchHeight.Success)
                return false;
            height = int.Parse(
                matchHeight.Groups[1].Value,
                NumberStyles.None,
                NumberFormatInfo.InvariantInfo);

            var matchFrameRate = RegexFrameRateFromCapsString.Match(caps);
            if (!matchFrameRate.Success)
                return false;
            var frameRateNumerator = int.Parse(
                matchFrameRate.Groups[1].Value,
                NumberStyles.None,
                NumberFormatInfo.InvariantInfo);
            var frameRateDenominator = int.Parse(
                matchFrameRate.Groups[2].Value,
                NumberStyles.None,
                NumberFormatInfo.InvariantInfo);
            frameRate = new VideoFrameRate(frameRateNumerator, frameRateDenominator);

            return true;
        }

        private void OnAudioReceived(object sender, DataReceivedEventArgs e)
        {
            // The native buffer is copied into a rented pool object before the event is raised.
            // The sample rate is the fixed 16000 from ToAppAudioCapsString rather than a value
            // read from the buffer's caps.
            var eventArgs = new AppAudioMediaReceivedEventArgs(
                memoryPool.RentWithData(e.Data, e.Size),
                e.TimeStamp,
                sampleRate: 16000);
            AudioMediaReceived?.Invoke(this, eventArgs);
        }

        private void OnVideoReceived(object sender, DataReceivedEventArgs e)
        {
            // A sender that is not one of the outputs registered in the constructor would throw
            // KeyNotFoundException here.
            var outputIdx = videoOutputIdxMap[(IDataOutput)sender];

            // Because of the pre-increment, the first trace appears at buffer 100, then 200 and so
            // on, counted across all video outputs together.
            if (++numVideoBuffers % 100 == 0)
            {
                Logger.Trace(
                    logOp => logOp.Message($"Received video buffer")
                                  .Add("OutputIdx", outputIdx)
                                  .Add("Count", numVideoBuffers)
                                  .Add("CapsString", e.CapsString));
            }

            // Buffers whose caps lack any of the three fields are logged and dropped without
            // renting pool memory.
            if (ParseVideoCapsString(e.CapsString, out int width, out int height, out var frameRate))
            {
                var eventArgs = new AppVideoMediaReceivedEventArgs(
                    memoryPool.RentWithData(e.Data, e.Size),
                    width,
                    height,
                    frameRate,
                    e.TimeStamp);

                VideoMediaReceived?.Invoke(this, eventArgs);
            }
            else
            {
                Logger.Error()
                    .Message("Failed to parse video buffer caps")
                    .Add("OutputIdx", outputIdx)
                    .Add("CapsString", e.CapsString)
                    .Write();
            }
        }

        private void OnVideoKeyUnitRequest(object sender, EventArgs e)
        {
            // Translates the sending input into its stream index so subscribers know which video
            // stream needs a key frame.
            var streamIdx = videoInputIdxMap[(IDataInput)sender];
            var eventAgs = new AppVideoKeyUnitRequestEventArgs(streamIdx);
            VideoKeyUnitRequest?.Invoke(this, eventAgs);
        }

        private void OnPresentationReceived(object sender, DataReceivedEventArgs e)
        {
            var outputIdx = presentationOutputIdxMap[(IDataOutput)sender];

            // Same throttling as video, but every 20th buffer, counted across all presentation
            // outputs.
            if (++numPresentationBuffers % 20 == 0)
            {
                Logger.Trace(logOp => 
                    logOp.Message("Received presentation buffer")
                    .Add("OutputIdx", outputIdx)
                    .Add("Count", numPresentationBuffers)
                    .Add("CapsString", e.CapsString));
            }

            if (ParseVideoCapsString(e.CapsString, out int width, out int height, out var frameRate))
            {
                var eventArgs = new AppVideoMediaReceivedEventArgs(
                    memoryPool.RentWithData(e.Data, e.Size),
                    width,
                    height,
                    frameRate,
                    e.TimeStamp);

                PresentationMediaReceived?.Invoke(this, eventArgs);
            }
            else
            {
                Logger.Error()
                    .Message("Failed to parse presentation buffer caps")
                    .Add("OutputIdx", outputIdx)
                    .Add("CapsString", e.CapsString)
                    .Write();
            }
        }

        private void OnPresentationKeyUnitRequest(object sender, EventArgs e)
        {
            // The sender and args are not forwarded; with one presentation input there is no index
            // to report.
            PresentationKeyUnitRequest?.Invoke(this, EventArgs.Empty);
        }
    }
}
