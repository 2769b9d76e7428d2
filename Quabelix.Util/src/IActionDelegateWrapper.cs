/*
 * Declares Wrap overloads for Action delegates with zero to ten parameters; each returns a
 * delegate of exactly the type it receives, so the result can stand wherever the original was
 * used.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Quabelix.Util
{
    public interface IActionDelegateWrapper
    {
        /// <summary>
        /// The parameterless overload; each later overload adds one generic type per parameter, up
        /// to T10.
        /// </summary>
        Action Wrap(Action wrapped);

        Action<T> Wrap<T>(Action<T> wrapped);

        Action<T1, T2> Wrap<T1, T2>(Action<T1, T2> wrapped);

        Action<T1, T2, T3> Wrap<T1, T2, T3>(Action<T1, T2, T3> wrapped);

        Action<T1, T2, T3, T4> Wrap<T1, T2, T3, T4>(Action<T1, T2, T3, T4> wrapped);

        Action<T1, T2, T3, T4, T5> Wrap<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> wrapped);

        Action<T1, T2, T3, T4, T5, T6> Wrap<T1, T2, T3, T4, T5, T6>(Action<T1, T2, T3, T4, T5, T6> wrapped);

        Action<T1, T2, T3, T4, T5, T6, T7> Wrap<T1, T2, T3, T4, T5, T6, T7>(Action<T1, T2, T3, T4, T5, T6, T7> wrapped);

        Action<T1, T2, T3, T4, T5, T6, T7, T8> Wrap<T1, T2, T3, T4, T5, T6, T7, T8>(Action<T1, T2, T3, T4, T5, T6, T7, T8> wrapped);

        /// <summary>
        /// Of all eleven overloads, only this one and the ten-parameter one carry the naming-rule
        /// suppression.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "it's a template T in adjective T-number, not an enum")]
        Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> wrapped);

        [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "it's a template T in adjective T-number, not an enum")]
        Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> Wrap<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> wrapped);
    }
}
