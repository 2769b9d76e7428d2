/*
 * Builds a new MiniReactor on each Create call, and each reactor asks the stored queue factory for
 * its own queue when it is constructed.
 */
using Quabelix.Threading.Tasks;

namespace Quabelix.Util
{
    public class DefaultMiniReactorFactory : IMiniReactorFactory
    {
        private readonly ISerializedActionQueueFactory actionQueueFactory;

        public DefaultMiniReactorFactory(ISerializedActionQueueFactory actionQueueFactory)
        {
            this.actionQueueFactory = actionQueueFactory;
        }

        public IMiniReactor Create()
        {
            return new MiniReactor(this.actionQueueFactory);
        }
    }
}
