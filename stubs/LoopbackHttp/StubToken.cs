// Stand-in support (stubs/): the access tokens the token stand-ins issue and the Key Vault stand-in
// accepts: unsigned JWTs ("alg": "none") whose payload names the audience, subject and expiry.
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Quabelix.Stubs.LoopbackHttp
{
    public static class StubToken
    {
        public static string Issue(string audience, string subject, DateTimeOffset expiresOn)
        {
            var payload = new JObject { ["aud"] = audience, ["sub"] = subject, ["exp"] = expiresOn.ToUnixTimeSeconds() };
            return Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." + Encode(payload) + ".";
        }

        /// <summary>True when the token is one of these for the audience and has not expired.</summary>
        public static bool IsValid(string token, string audience)
        {
            try
            {
                string[] parts = token.Split('.');
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
                return (string)claims["aud"] == audience && (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Encode(JObject json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
