/*
 * Gives Action callbacks of zero to ten arguments a typed way to be wrapped, with every overload
 * sending its callback to one DelegateWrapper built from the interceptor. A call to a returned
 * wrapper hands the interceptor a parameterless Action that runs the original callback with the
 * captured arguments. The original runs only if the interceptor invokes that Action.
 */
using System;

namespace Quabelix.Util
{
    public class ActionDelegateWrapper : IActionDelegateWrapper
    {
        /// <summary>
        /// Every Wrap overload goes through this one instance, so they all share its cache of
        /// compiled wrappers.
        /// </summary>
        private readonly DelegateWrapper innerWrapper;

        /// <summary>
        /// An Action&lt;Action&gt; passes DelegateWrapper's checks: it has one delegate-typed
        /// parameter, that parameter takes no arguments, and both return void.
        /// </summary>
        public ActionDelegateWrapper(Action<Action> interceptor)
        {
            this.innerWrapper = new DelegateWrapper(interceptor);
        }

        /// <summary>
        /// Wrapping an equal delegate again (same target and method) returns the cached wrapper
        /// instead of compiling a new one.
        /// </summary>
        public Action Wrap(Action wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T> Wrap<T>(Action<T> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2> Wrap<T1, T2>(Action<T1, T2> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3> Wrap<T1, T2, T3>(Action<T1, T2, T3> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4> Wrap<T1, T2, T3, T4>(Action<T1, T2, T3, T4> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4, T5> Wrap<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4, T5, T6> Wrap<T1, T2, T3, T4, T5, T6>(Action<T1, T2, T3, T4, T5, T6> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4, T5, T6, T7> Wrap<T1, T2, T3, T4, T5, T6, T7>(Action<T1, T2, T3, T4, T5, T6, T7> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4, T5, T6, T7, T8> Wrap<T1, T2, T3, T4, T5, T6, T7, T8>(Action<T1, T2, T3, T4, T5, T6, T7, T8> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }
    }
}
