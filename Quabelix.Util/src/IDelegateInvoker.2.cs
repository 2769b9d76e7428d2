/*
 * Contract for calling a Delegate and getting its result back as T, covariant in T.
 */
using System;

namespace Quabelix.Util
{
    public interface IDelegateInvoker<out T>
    {
        T Invoke(Delegate @delegate);
    }
}
