using Microsoft.Owin.FileSystems;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.StaticFiles;
using Owin;
using System;
using System.Web.Http;
using Quabelix.Util;
using Microsoft.Owin;

namespace TeamsGatewayV3.AdminConsent
{
    public class WebApiServer : ThreadSafeDisposable, IWebApiServer
    {
        readonly HttpConfiguration httpConfig;
        readonly string staticFilesFolder;
        readonly PathString staticFilesVirtualPath;
        IDisposable httpServer;
        readonly StartOptions startOptions = new StartOptions();

        public WebApiServer(int port, string path, string staticFilesFolder, PathString staticFilesVirtualPath, WebApiConfig webApiConfig, HttpConfiguration httpConfig)
        {
            startOptions.Urls.Add(new UriBuilder("https", "+", port, path).ToString());
            this.httpConfig = httpConfig;
            this.staticFilesFolder = staticFilesFolder;
            this.staticFilesVirtualPath = staticFilesVirtualPath;

            // Registration and initialisation happen once here, since the HTTP configuration
            // cannot take more routes after it is initialised.
            webApiConfig.Register(httpConfig);
            httpConfig.EnsureInitialized();
        }

        #region IWebApiServer functions

        public void Start()
        {
            // Web API goes into the pipeline first; only requests it does not match fall through
            // to the file server.
            httpServer = WebApp.Start(startOptions, appBuilder =>
            {
                appBuilder.UseWebApi(httpConfig);

                var physicalFileSystem = new PhysicalFileSystem(staticFilesFolder);
                var fileServerOptions = new FileServerOptions()
                {
                    FileSystem = physicalFileSystem,
                    EnableDefaultFiles = false,
                    EnableDirectoryBrowsing = false
                };

                // Any file extension is served, so everything in the static folder becomes
                // downloadable.
                fileServerOptions.StaticFileOptions.ServeUnknownFileTypes = true;
                fileServerOptions.StaticFileOptions.RequestPath = staticFilesVirtualPath;
                fileServerOptions.StaticFileOptions.FileSystem = physicalFileSystem;
                appBuilder.UseFileServer(fileServerOptions);
            });
        }

        public void Stop()
        {
            // Clearing the handle lets Stop be called twice and Start be called again afterwards.
            if (httpServer != null)
            {
                httpServer.Dispose();
                httpServer = null;
            }
        }

        #endregion

        #region ThreadSafeDisposable functions
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A server that was never started has a null handle, so disposing it does nothing.
                httpServer?.Dispose();
            }
        }
        #endregion
    }
}
