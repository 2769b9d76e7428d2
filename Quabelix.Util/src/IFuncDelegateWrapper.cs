/*
 * Declares one Wrap overload for each Func arity from zero to ten parameters. Each overload takes
 * a Func and returns a Func with the same signature. The result type TResult is fixed by the
 * interface, so one implementation serves every arity.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Quabelix.Util
{
    public interface IFuncDelegateWrapper<TResult>
    {
        /// <summary>
        /// Only the result type is bound here; the T or T1..T10 type parameters of the other
        /// overloads are inferred from the Func passed in, so callers rarely write them out.
        /// </summary>
        Func<TResult> Wrap(Func<TResult> wrapped);

        Func<T, TResult> Wrap<T>(Func<T, TResult> wrapped);

        Func<T1, T2, TResult> Wrap<T1, T2>(Func<T1, T2, TResult> wrapped);

        Func<T1, T2, T3, TResult> Wrap<T1, T2, T3>(Func<T1, T2, T3, TResult> wrapped);

        Func<T1, T2, T3, T4, TResult> Wrap<T1, T2, T3, T4>(Func<T1, T2, T3, T4, TResult> wrapped);

        Func<T1, T2, T3, T4, T5, TResult> Wrap<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, TResult> wrapped);

        Func<T1, T2, T3, T4, T5, T6, TResult> Wrap<T1, T2, T3, T4, T5, T6>(Func<T1, T2, T3, T4, T5, T6, TResult> wrapped);

        Func<T1, T2, T3, T4, T5, T6, T7, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7>(Func<T1, T2, T3, T4, T5, T6, T7, TResult> wrapped);

        Func<T1, T2, T3, T4, T5, T6, T7, T8, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7, T8>(Func<T1, T2, T3, T4, T5, T6, T7, T8, TResult> wrapped);

        [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "it's a template T in adjective T-number, not an enum")]
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, TResult> wrapped);

        [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "it's a template T in adjective T-number, not an enum")]
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, TResult> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, TResult> wrapped);
    }
}
