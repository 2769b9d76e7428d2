/*
 * Runs a small HTTP endpoint on its own address and port that reports whether this gateway node
 * should take new calls, and lets an operator change the node status. HealthProbeService owns the
 * web server and a CPU counter covering all processors. HealthProbeController is created per
 * request and forwards each route to that service. A probe passes only when the CPU reading is
 * below its limit, the call count from the call-control status is below its limit, and the status
 * is Active. The Windsor installer registers the controllers and the performance counter
 * factories.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Quabelix.AppServices;
using Quabelix.Diagnostics;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Logging;
using Quabelix.Util;

using Quabelix.Web.AspNetCore;
using Quabelix.Web.AspNetCore.CastleWindsor;
using Quabelix.Web.AspNetCore.Util;

namespace Quabelix.Gateway.Signalling.HealthProbe
{
  public sealed class HealthProbeServiceConfig
  {
    public HealthProbeServiceConfig(IPAddress localHttpIpAddress, int localHttpPort, float maximumProcessorTime, int maximumNumberOfCalls)
    {
      // The address is stored as text and parsed again on every read of LocalHttpIpAddress. A null
      // address throws here in the constructor rather than later.
      this.localHttpIpAddress = localHttpIpAddress?.ToString() ?? throw new ArgumentNullException(nameof(localHttpIpAddress));
      LocalHttpPort = localHttpPort;
      MaximumProcessorTime = maximumProcessorTime;
      MaximumNumberOfCalls = maximumNumberOfCalls;
    }

    public IPAddress LocalHttpIpAddress => IPAddress.Parse(localHttpIpAddress);
    public int LocalHttpPort { get; }
    public float MaximumProcessorTime { get; }
    public int MaximumNumberOfCalls { get; }

    private string localHttpIpAddress;
  }

  public abstract class ApiController : ControllerBase
  {
  }

  [Route("health")]
  [ApiController]
  [Produces("application/json")]
  public class HealthProbeController : ApiController
  {
    public HealthProbeController(IHealthProbeService healthProbeService)
    {
      this.healthProbeService = healthProbeService;
    }

    [HttpGet]
    [Route("probe")]
    public ObjectResult OnProbe()
    {
      bool canHandleIncomingCall = healthProbeService.CanHandleIncomingCall();
      // The body carries the same boolean as the status code: true with 200 and false with 503.
      int statusCode = canHandleIncomingCall ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable;

      return StatusCode(statusCode, canHandleIncomingCall);
    }

    [HttpPut]
    [Route("status")]
    public StatusCodeResult ChangeStatus(NodeStatusData statusData)
    {
      // Takes effect on the next probe; any status other than Active makes every probe fail until
      // it is changed back.
      healthProbeService.ChangeNodeStatus(statusData.Status);
      return Ok();
    }

    [HttpGet]
    [Route("properties")]
    public ObjectResult GetStatus()
    {
      return new OkObjectResult(healthProbeService.GetInstanceProperties());
    }

    private readonly IHealthProbeService healthProbeService;
  }

  public class HealthProbeService : ThreadSafeDisposable, Quabelix.AppServices.IService, IHealthProbeService
  {
    public HealthProbeService(ILogger logger,
                              HealthProbeServiceConfig healthProbeServiceConfig,
                              IReadOnlyPerformanceCounterFactory performanceCounterFactory,
                              IGatewayCallControlStatus gatewayCallControlStatus,
                              IWebServerFactory webServerFactory,
                              WebStartup<HealthProbe.ApiController> webStartup)
    {
      Logger = logger;
      this.healthProbeServiceConfig = healthProbeServiceConfig;
      this.gatewayCallControlStatus = gatewayCallControlStatus;

      webStartup.ConfigureLogging(GetType().Namespace);
      webServer = webServerFactory.CreateHttpServer(new IPEndPoint(healthProbeServiceConfig.LocalHttpIpAddress,
                                                                   healthProbeServiceConfig.LocalHttpPort),
                                                    webStartup);

      // Reads processor time for the "_Total" instance, which covers all processors.
      cpuCounter = performanceCounterFactory.Create("Processor", "% Processor Time", (PerformanceCounterInstance)"_Total");
      // Takes a first reading and discards it. If the read raises UnauthorizedAccessException, it
      // is logged rather than thrown from the constructor.
      GetCpuCount();

      // The node starts Active, so it can pass probes as soon as the CPU and call-count limits
      // hold.
      nodeStatus = NodeStatusType.Active;
    }

    public string ServiceName => "Health probe service";

    public Task InitAsync() => Task.CompletedTask;

    public Task StartAsync()
    {
      return webServer.StartAsync(default);
    }

    public Task StopAsync()
    {
      return webServer.StopAsync(default);
    }

    public bool CanHandleIncomingCall()
    {
      // Null when reading the counter raised UnauthorizedAccessException.
      float? cpuUsage = GetCpuCount();

      // A null CPU reading makes the lifted comparison false, so a node with an unreadable counter
      // reports that it cannot take calls. The && short-circuits, so the call count is fetched
      // only after the CPU check passes. For example, with a CPU limit of 80, a reading of 85
      // fails at once, while 40 passes only if the call count is also under its limit.
      return cpuUsage < healthProbeServiceConfig.MaximumProcessorTime &&
            gatewayCallControlStatus.GetNumberOfCalls() < healthProbeServiceConfig.MaximumNumberOfCalls &&
            nodeStatus == NodeStatusType.Active;
    }

    public void ChangeNodeStatus(NodeStatusType statusType)
    {
      nodeStatus = statusType;
    }

    public InstanceParametersModel GetInstanceProperties()
    {
      // Reports the node status and call count, but not CPU usage.
      return new InstanceParametersModel(nodeStatus, gatewayCallControlStatus.GetNumberOfCalls());
    }

    /// <summary>
    /// Releases the web server and the CPU counter that this service created in its constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        webServer.Dispose();
        cpuCounter.Dispose();
      }
    }

    private Quabelix.Logging.ILogger Logger { get; }
    /// <summary>
    /// Only UnauthorizedAccessException is caught and logged; any other exception from the counter
    /// reaches the caller.
    /// </summary>
    private float? GetCpuCount()
    {
      float? cpuUsage = null;
      try
      {
        cpuUsage = cpuCounter.NextValue();
      }
      catch (UnauthorizedAccessException e)
      {
        Logger.Error().Message("Failed to get CPU usage").Exception(e).Write();
      }

      return cpuUsage;
    }

    private readonly HealthProbeServiceConfig healthProbeServiceConfig;
    private readonly IGatewayCallControlStatus gatewayCallControlStatus;
    private readonly IWebServerHost webServer;
    private readonly IReadOnlyPerformanceCounter cpuCounter;
    private NodeStatusType nodeStatus;
  }

  public class InstanceParametersModel
  {
    public InstanceParametersModel(NodeStatusType nodeStatus, int numberOfCalls)
    {
      NodeStatus = nodeStatus;
      NumberOfCalls = numberOfCalls;
    }

    /// <summary>
    /// Serialised under snake_case keys, with the status written as its enum name rather than its
    /// number.
    /// </summary>
    [JsonProperty(PropertyName = "node_status")]
    [JsonConverter(typeof(StringEnumConverter))]
    public NodeStatusType NodeStatus { get; }

    [JsonProperty(PropertyName = "number_of_calls")]
    public int NumberOfCalls { get; }
  }

  public class NodeStatusData
  {
    /// <summary>
    /// Has a public setter so the request body can bind to it.
    /// </summary>
    public NodeStatusType Status { get; set; }
  }

  public class WindsorInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      // Every class in this assembly that derives from this namespace's ApiController gets a new
      // instance per ASP.NET Core request.
      container.Register(Classes.FromThisAssembly().BasedOn<ApiController>().Configure(x => x.LifestylePerAspNetCoreRequest()));
      // Singletons, so the service and any other consumer share one counter factory.
      container.Register(Component.For<IReadOnlyPerformanceCounterFactory>().ImplementedBy<ReadOnlyPerformanceCounterFactory>().LifestyleSingleton());
      container.Register(Component.For<IReadOnlyPerformanceCounterCategoryFactory>().ImplementedBy<ReadOnlyPerformanceCounterCategoryFactory>().LifestyleSingleton());
      container.Register(Component.For<IPerformanceCounterUtil>().ImplementedBy<PerformanceCounterUtil>().LifestyleSingleton());
    }
  }
}
