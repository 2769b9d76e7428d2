/*
 * Hands out a new DelegateInvokerBuilder, each with its own dynamic assembly, on every Create
 * call.
 */
namespace Quabelix.Util
{
    public class DefaultDelegateInvokerBuilderFactory : IDelegateInvokerBuilderFactory
    {
        public IDelegateInvokerBuilder Create()
        {
            return new DelegateInvokerBuilder();
        }
    }
}
