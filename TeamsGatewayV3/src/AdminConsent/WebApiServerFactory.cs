using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using System.Web.Http;

namespace TeamsGatewayV3.AdminConsent
{
    public interface IWebApiServer
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Each server returned by Create is expected to be given back through Release.
    /// </summary>
    public interface IWebApiServerFactory
    {
        IWebApiServer Create(int port, string path, string staticFilesFolder, PathString staticFilesVirtualPath);
        void Release(IWebApiServer webApiServer);
    }
}
