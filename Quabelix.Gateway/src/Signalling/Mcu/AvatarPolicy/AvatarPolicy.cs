/*
 * Serves participant avatar images. It fetches a user's picture from Microsoft Graph using app
 * credentials and passes it through a verifier; if the verifier returns null, it generates an
 * avatar from the display name instead. AvatarData binds the query string of an avatar request.
 * AvatarPolicyServiceConfig supplies the Graph endpoint, token resource id and credentials, from
 * which the service builds one Graph client at construction. The Windsor installer registers the
 * generator and the verifier.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Castle.Core;
using Castle.MicroKernel.Registration;

using Microsoft.AspNetCore.Mvc;

using Quabelix.Avatar;
using Quabelix.Gateway.Config;

using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph;

namespace Quabelix.Gateway.Signalling.Mcu.AvatarPolicy
{
  public sealed class AvatarData
  {
    /// <summary>
    /// Short query keys: alias, display, uid, tenant_id, w and h. If w or h is missing, it binds as
    /// 0.
    /// </summary>
    [FromQuery(Name = "alias")]
    public string ParticipantAlias { get; set; }

    [FromQuery(Name = "display")]
    public string DisplayName { get; set; }

    [FromQuery(Name = "uid")]
    public string ExternalParticipantId { get; set; }

    [FromQuery(Name = "tenant_id")]
    public string TenantId { get; set; }

    [FromQuery(Name = "w")]
    public int Width { get; set; }

    [FromQuery(Name = "h")]
    public int Height { get; set; }
  }

  public class AvatarPolicyService : Quabelix.AppServices.IService, IAvatarPolicyService
  {
    public AvatarPolicyService(AvatarPolicyServiceConfig config,
                               IAuthenticationProviderFactory authenticationProviderFactory,
                               IGraphClientFactory graphClientFactory,
                               IAvatarGenerator avatarGenerator,
                               IAvatarVerifier avatarVerifier)
    {
      this.avatarGenerator = avatarGenerator;
      this.avatarVerifier = avatarVerifier;

      // Authentication and the Graph client are built once here, and every avatar request reuses
      // appClient.
      var authRequestProvider = authenticationProviderFactory.Create(new AppAuthenticationConfig(
                                                                                  config.AppCredentials.MicrosoftAppId,
                                                                                  config.AppCredentials.MicrosoftAppPassword,
                                                                                  config.MicrosoftGraphEndpointAuthTokenResourceId));

      appClient = graphClientFactory.Create(config.MicrosoftGraphEndpointUri, authRequestProvider);
    }

    public string ServiceName => "Avatar Policy Service";

    public async Task<Stream> GetAvatarAsync(string userAlias, string displayName, string tenantId, string externalId, int width, int height)
    {
      // externalId must parse as a Guid. A null or malformed value throws here, before any Graph
      // request is made.
      Stream avatar = await appClient.GetAvatarStreamAsync(Guid.Parse(externalId), tenantId, userAlias).ConfigureAwait(false);
      // When the verifier returns null, the stream from Graph is not used. Instead an avatar is
      // generated from the display name at the requested width and height.
      return avatarVerifier.VerifyAndConvert(avatar) ?? avatarGenerator.GenerateAvatarByName(displayName, width, height);
    }

    /// <summary>
    /// All three lifecycle hooks do nothing; all setup happens in the constructor.
    /// </summary>
    public Task InitAsync() => Task.CompletedTask;

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    private readonly IAvatarGenerator avatarGenerator;
    private readonly IAvatarVerifier avatarVerifier;
    private readonly IGraphClient appClient;
  }

  public sealed class AvatarPolicyServiceConfig
  {
    public AvatarPolicyServiceConfig(Uri microsoftGraphEndpointUri,
                                     string microsoftGraphEndpointAuthTokenResourceId,
                                     MsaAppCredential appCredentials)
    {
      // An empty resource id is rejected in the same way as a null one.
      if (string.IsNullOrEmpty(microsoftGraphEndpointAuthTokenResourceId))
      {
        throw new ArgumentNullException(nameof(microsoftGraphEndpointAuthTokenResourceId));
      }

      MicrosoftGraphEndpointUri = microsoftGraphEndpointUri ?? throw new ArgumentNullException(nameof(microsoftGraphEndpointUri));
      MicrosoftGraphEndpointAuthTokenResourceId = microsoftGraphEndpointAuthTokenResourceId;
      AppCredentials = appCredentials ?? throw new ArgumentNullException(nameof(appCredentials));
    }

    public Uri MicrosoftGraphEndpointUri { get; }

    public string MicrosoftGraphEndpointAuthTokenResourceId { get; }

    public MsaAppCredential AppCredentials { get; }
  }

  public class WindsorInstaller : IWindsorInstaller
  {
    public void Install(Castle.Windsor.IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
    {
      // One generator and one verifier instance are shared by every request.
      container.Register(Component.For<IAvatarGenerator>().ImplementedBy<Quabelix2020AvatarGenerator>().LifestyleSingleton());
      container.Register(Component.For<IAvatarVerifier>().ImplementedBy<AvatarJpegVerifier>().LifestyleSingleton());
    }
  }
}
