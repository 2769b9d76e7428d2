/*
 * Gives Func callbacks of zero to ten arguments that return TResult a typed way to be wrapped
 * through one DelegateWrapper. A call to a wrapper hands the interceptor a parameterless
 * Func<TResult> that runs the original callback with the captured arguments. Whatever the
 * interceptor returns is what the caller receives, whether or not it ran that Func.
 */
using System;

namespace Quabelix.Util
{
    public class FuncDelegateWrapper<TResult> : IFuncDelegateWrapper<TResult>
    {
        /// <summary>
        /// One instance serves every overload, so all of them share its cache of compiled wrappers.
        /// </summary>
        private readonly DelegateWrapper innerWrapper;

        /// <summary>
        /// Func&lt;Func&lt;TResult&gt;, TResult&gt; meets DelegateWrapper's checks because the
        /// inner Func takes no arguments and both return TResult.
        /// </summary>
        public FuncDelegateWrapper(Func<Func<TResult>, TResult> interceptor)
        {
            this.innerWrapper = new DelegateWrapper(interceptor);
        }

        /// <summary>
        /// Wrapping an equal delegate again returns the same cached wrapper instance.
        /// </summary>
        public Func<TResult> Wrap(Func<TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T, TResult> Wrap<T>(Func<T, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, TResult> Wrap<T1, T2>(Func<T1, T2, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, TResult> Wrap<T1, T2, T3>(Func<T1, T2, T3, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, TResult> Wrap<T1, T2, T3, T4>(Func<T1, T2, T3, T4, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, T5, TResult> Wrap<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, T5, T6, TResult> Wrap<T1, T2, T3, T4, T5, T6>(Func<T1, T2, T3, T4, T5, T6, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, T5, T6, T7, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7>(Func<T1, T2, T3, T4, T5, T6, T7, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, T5, T6, T7, T8, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7, T8>(Func<T1, T2, T3, T4, T5, T6, T7, T8, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }

        public Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, TResult> wrapped)
        {
            return this.innerWrapper.Wrap(wrapped);
        }
    }
}
