/*
 * Declares a factory that produces IMiniReactor instances.
 */
namespace Quabelix.Threading.Tasks
{
    public interface IMiniReactorFactory
    {
        IMiniReactor Create();
    }
}
