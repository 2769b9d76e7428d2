// Registered by the health probe's installer beside the counter factory; nothing in the program calls
// their members, so they have none.
namespace Quabelix.Diagnostics
{
    public interface IReadOnlyPerformanceCounterCategoryFactory
    {
    }

    public class ReadOnlyPerformanceCounterCategoryFactory : IReadOnlyPerformanceCounterCategoryFactory
    {
    }

    public interface IPerformanceCounterUtil
    {
    }

    public class PerformanceCounterUtil : IPerformanceCounterUtil
    {
    }
}
