using Microsoft.Graph.Communications.Client.Authentication;
using System;

namespace Quabelix.TeamsSDK.Graph
{
    /// <summary>
    /// The default graph client factory.
    /// </summary>
    /// <seealso cref="IGraphClientFactory" />
    public class DefaultGraphClientFactory : IGraphClientFactory
    {
        private readonly IGraphServiceClientFactory graphServiceClientFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultGraphClientFactory" /> class.
        /// </summary>
        public DefaultGraphClientFactory()
            : this(new GraphServiceClientFactory())
        {
        }

        internal DefaultGraphClientFactory(IGraphServiceClientFactory graphServiceClientFactory)
        {
            this.graphServiceClientFactory = graphServiceClientFactory;
        }

        /// <inheritdoc/>
        public IGraphClient Create(Uri baseUrl, IRequestAuthenticationProvider authenticationProvider)
        {
            return new GraphClient(baseUrl, authenticationProvider, graphServiceClientFactory);
        }
    }
}
