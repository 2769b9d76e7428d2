/*
 * Builds and tears down media calls made of two participant legs that share one PMX root. The
 * constructor sets process environment variables for library search, plugin location and GStreamer
 * debug output before creating that root. Factories are registered per ordered pair of caller and
 * callee protocols. CreateMediaCall looks up the pair's factory, builds a leg for each side by
 * protocol, lets the factory combine them, and records which factory made the call.
 * ReleaseMediaCall uses that record to hand the call back to its factory.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Quabelix.Logging;
using Quabelix.Logging.Gst;
using Quabelix.PmxSharp;
using Quabelix.Util;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Pmx
{
    // PMX based media service
    public class PmxMediaService : ThreadSafeDisposable, AppServices.IService, IPmxMediaService
    {
        /// <summary>
        /// Gives each App leg a fresh native memory pool, which that leg then disposes itself.
        /// </summary>
        private readonly INativeMemoryPoolFactory memoryPoolFactory;
        /// <summary>
        /// Supplies the pipe path that GStreamer debug output is written to. It is disposed with
        /// the service.
        /// </summary>
        private readonly ILogHandler logHandler;

        private readonly IPAddress localPublicAddress;
        private readonly IPAddress localListeningAddress;

        /// <summary>
        /// Shared by every leg built in CreateMediaCallLeg, and disposed only when the service
        /// itself is disposed.
        /// </summary>
        private readonly IPmxRoot pmxRoot;

        // Dictionary of media factories used to create new media calls
        // Different protocols requires different types of legs (MediaCallerLeg, MediaCalleeLeg)
        // This will create media call based on leg types for call leg 0 and call leg 1.
        private readonly ConcurrentDictionary<
            Tuple<MediaProtocol, MediaProtocol>,
            IMediaCallFactory<IMediaCallLeg, IMediaCallLeg>
        > protocolPairMediaCallFactories =
            new ConcurrentDictionary<
                Tuple<MediaProtocol, MediaProtocol>,
                IMediaCallFactory<IMediaCallLeg, IMediaCallLeg>
            >();

        // A dictionary mapping media call to media call factory. Used to know how
        // to release. This dictionary is populated when creating new call and clean
        // up when releasing a media call.
        private readonly ConcurrentDictionary<
            IMediaCall<IMediaCallLeg, IMediaCallLeg>,
            IMediaCallFactory<IMediaCallLeg, IMediaCallLeg>
        > mediaCallCleanUpData =
            new ConcurrentDictionary<
                IMediaCall<IMediaCallLeg, IMediaCallLeg>,
                IMediaCallFactory<IMediaCallLeg, IMediaCallLeg>
            >();

        public string ServiceName { get; } = "PMX media service";

        private ILogger Logger { get; }

        // Constructor
        public PmxMediaService(PmxMediaServiceConfig config,
                               IPmxRootFactory pmxRootFactory,
                               INativeMemoryPoolFactory memoryPoolFactory,
                               ILogHandlerFactory logHandlerFactory,
                               ILogger logger)
        {
            this.memoryPoolFactory = memoryPoolFactory;

            Logger = logger;

            localPublicAddress = config.LocalPublicIpAddress;
            localListeningAddress = config.LocalListeningIpAddress;

            // Created before the environment is set, because its PipeDevicePath becomes the value
            // of GST_DEBUG_FILE below.
            logHandler = logHandlerFactory.Create();

            // The GSBridge. both Gst and GsBridge needs to find the Quabelix gstreamer plugins, so
            // *this* config sets the (obsolete) PEX_GST_PLUGIN_PATH environment (not used anymore),
            // *and* it sets the PATH environment (is used). This way the Gst and GsBridge components
            // will find the plugins. *This* process will also alter the PATH environment to
            // include the bin directory (to find pmxsharp.dll).

            var pexBinInstallDir = Path.Combine(config.QuabelixMediaInstallDir, "bin");
            // An install directory D gives D\bin and D\lib\gstreamer-1.0. The backslash hardcodes
            // the Windows directory layout.
            var gstPluginRegistryDir = Path.Combine(config.QuabelixMediaInstallDir,
                               @"lib\gstreamer-1.0");
            Logger.Debug()
                .Message("Environment")
                .Add("PexBinDir", pexBinInstallDir)
                .Add("GstPluginDir", gstPluginRegistryDir)
                .Write();

            // The bin directory is prepended with the Windows ';' separator, giving D\bin;<old
            // PATH>, so it is searched before any existing PATH entry.
            var updatedPath = string.Format(NumberFormatInfo.InvariantInfo,
                                            "{0};{1}", pexBinInstallDir,
                                            Environment.GetEnvironmentVariable("PATH"));

            // The Process target changes only this process's environment, which native libraries
            // loaded later and child processes see. Machine and user settings are untouched.
            Environment.SetEnvironmentVariable("PATH",
                                               updatedPath,
                                               EnvironmentVariableTarget.Process);

            Environment.SetEnvironmentVariable("PEX_GST_PLUGIN_PATH",
                                               gstPluginRegistryDir,
                                               EnvironmentVariableTarget.Process);

            var gstDebugger = "GST_DEBUG";

            // config.GstDebug is passed as is; a null value removes the variable for this process.
            Environment.SetEnvironmentVariable(gstDebugger,
                                               config.GstDebug,
                                               EnvironmentVariableTarget.Process);
            // fatal-warnings makes GLib treat warnings as fatal errors, so a GLib warning stops
            // the process rather than being logged.
            Environment.SetEnvironmentVariable("G_DEBUG",
                                   "fatal-warnings",
                                   EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("GST_DEBUG_FILE",
                                               logHandler.PipeDevicePath,
                                               EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("GST_DEBUG_NO_COLOR",
                                   "1",
                                   EnvironmentVariableTarget.Process);

            // Created only after all the variables above are set, so anything the root loads or
            // initializes at creation sees them.
            pmxRoot = pmxRootFactory.Create();
        }

        // AppServices.Service methods and properties
        public Task InitAsync() => Task.CompletedTask;
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;

        public void RegisterMediaCallFactoryForProtocolPair(
            Tuple<MediaProtocol, MediaProtocol> protocolPair,
            IMediaCallFactory<IMediaCallLeg, IMediaCallLeg> callFactory)
        {
            // Tuples compare by value, so registering the same ordered pair twice throws. (PmxRtp,
            // PmxApp) and (PmxApp, PmxRtp) are separate keys.
            if (!protocolPairMediaCallFactories.TryAdd(protocolPair, callFactory))
            {
                throw new ArgumentException($"Protocol pair {protocolPair} is already registered", nameof(protocolPair));
            }
        }

        // Create an PMX media call.
        public IMediaCall<IMediaCallLeg, IMediaCallLeg> CreateMediaCall(MediaCallLegInfo mediaCallerLegInfo, MediaCallLegInfo mediaCalleeLegInfo)
        {
            // The caller protocol comes first, so the key matches only factories registered for
            // this exact direction.
            var protocolPair = new Tuple<MediaProtocol, MediaProtocol>(mediaCallerLegInfo.Protocol, mediaCalleeLegInfo.Protocol);

            if (!protocolPairMediaCallFactories.TryGetValue(protocolPair, out var factory))
            {
                throw new Exception($"Unable to find call type for protocols {protocolPair}");
            }

            // The factory lookup above runs first, so an unregistered pair fails before any
            // participant is created. Each leg is then built from its own info, and an unknown
            // protocol throws from CreateMediaCallLeg.
            var callerLeg = CreateMediaCallLeg(mediaCallerLegInfo);
            var calleeLeg = CreateMediaCallLeg(mediaCalleeLegInfo);
            var mediaCall = factory.Create(callerLeg, calleeLeg);

            // Store factory with call for clean up
            mediaCallCleanUpData[mediaCall] = factory;

            return mediaCall;
        }

        // Release media call when no longer needed.
        public void ReleaseMediaCall(IMediaCall<IMediaCallLeg, IMediaCallLeg> mediaCall)
        {
            // An unknown or already released call returns silently, so releasing the same call
            // twice reaches factory.Release only once.
            if (!mediaCallCleanUpData.TryRemove(mediaCall, out var factory))
            {
                return;
            }

            factory.Release(mediaCall);
        }

        protected override void Dispose(bool disposing)
        {
            // The root and log handler are released only when disposing is true.
            if (disposing)
            {
                // Release to PmxSharp Root service.
                pmxRoot.Dispose();
                logHandler.Dispose();
            }
        }

        /// <summary>
        /// Maps a leg's protocol to a participant. PmxApp gets a new memory pool and uses
        /// NumPresentationStreams as its presentation output count. PmxRtp gets the listening and
        /// public addresses and the shared media port allocator.
        /// </summary>
        private IMediaCallLeg CreateMediaCallLeg(MediaCallLegInfo mediaCallLegInfo)
        {
            IMediaCallLeg mediaCallLeg;
            switch (mediaCallLegInfo.Protocol)
            {
            case MediaProtocol.PmxApp:
                mediaCallLeg = new AppMediaParticipant(pmxRoot,
                                                       memoryPoolFactory.Create(),
                                                       mediaCallLegInfo.NumVideoInputStreams,
                                                       mediaCallLegInfo.NumVideoOutputStreams,
                                                       mediaCallLegInfo.NumPresentationStreams,
                                                       mediaCallLegInfo.EnableStudioSound);
                break;
            case MediaProtocol.PmxRtp:
                mediaCallLeg = new RtpMediaParticipant(pmxRoot,
                                                       mediaCallLegInfo.NumVideoInputStreams,
                                                       mediaCallLegInfo.NumVideoOutputStreams,
                                                       mediaCallLegInfo.NumPresentationStreams,
                                                       localListeningAddress,
                                                       localPublicAddress,
                                                       PortManager.MediaPortPairAllocator);
                break;
            default:
                throw new Exception($"Unknown protocol {mediaCallLegInfo.Protocol}");
            }
            return mediaCallLeg;
        }
    }
}
