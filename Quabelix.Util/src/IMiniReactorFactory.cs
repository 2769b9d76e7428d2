/*
 * Creates IMiniReactor instances so callers need not construct them directly.
 */
namespace Quabelix.Util
{
    public interface IMiniReactorFactory
    {
        IMiniReactor Create();
    }
}
