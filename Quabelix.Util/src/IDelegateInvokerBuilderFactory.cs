/*
 * Contract for getting a new IDelegateInvokerBuilder on each Create call.
 */
namespace Quabelix.Util
{
    public interface IDelegateInvokerBuilderFactory
    {
        IDelegateInvokerBuilder Create();
    }
}
