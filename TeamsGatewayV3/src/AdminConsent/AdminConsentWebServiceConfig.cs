namespace TeamsGatewayV3.AdminConsent
{
    public sealed class AdminConsentWebServiceConfig
    {
        /// <summary>
        /// The port is used as given; nothing here checks its range.
        /// </summary>
        public AdminConsentWebServiceConfig(int port)
        {
            this.Port = port;
        }

        public int Port { get; }
    }
}
