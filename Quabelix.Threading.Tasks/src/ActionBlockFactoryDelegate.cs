/*
 * Defines the shape of a factory that builds a dataflow target block from a message-processing
 * function and execution options.
 */
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Quabelix.Threading.Tasks
{
    internal delegate ITargetBlock<TMessage> ActionBlockFactoryDelegate<TMessage>(Func<TMessage, Task> actionBlockMessageProcessorDelegate, ExecutionDataflowBlockOptions dataflowBlockOptions);
}
