using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace TeamsGatewayV3.AdminConsent
{
    public class ViewController : AdminConsentApiController
    {
        [HttpGet]
        [Route("")]
        public HttpResponseMessage GetStart()
        {
            // We need to remove trailing '/' otherwise the browser will fail to load javascript and other static content
            if (Request.RequestUri.ToString().EndsWith("/"))
            {
                // A permanent redirect may be cached by browsers, so changing this route later can
                // leave old clients redirecting.
                var responseRedirect = Request.CreateResponse(HttpStatusCode.MovedPermanently);
                responseRedirect.Headers.Location = new Uri(Request.RequestUri.ToString().TrimEnd('/'));
                return responseRedirect;
            }

            // The file is read from disk on every request, relative to the working directory, so
            // edits show up without a restart.
            var html = System.IO.File.ReadAllText(@"adminconsentweb\views\index.html");
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(html)
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            return response;
        }

        [HttpGet]
        [Route("verify")]
        public HttpResponseMessage GetVerify()
        {
            // This route serves the same page as the root; the page itself decides what to show
            // for it.
            var html = System.IO.File.ReadAllText(@"adminconsentweb\views\index.html");
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(html)
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            return response;
        }

    }
}
