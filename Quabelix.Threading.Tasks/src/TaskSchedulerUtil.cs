/*
 * Builds a TaskScheduler for the given SynchronizationContext by calling
 * TaskScheduler.FromCurrentSynchronizationContext inside a SynchronizationContextScope created for
 * that context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public static class TaskSchedulerUtil
    {
        public static TaskScheduler GetTaskSchedulerFromSynchronizationContext(SynchronizationContext syncContext)
        {
            using (new SynchronizationContextScope(syncContext))
            {
                return TaskScheduler.FromCurrentSynchronizationContext();
            }
        }
    }
}
