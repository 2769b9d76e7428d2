/*
 * Contract for calling a Delegate without handing any result back to the caller.
 */
using System;

namespace Quabelix.Util
{
    public interface IDelegateInvoker
    {
        void Invoke(Delegate @delegate);
    }
}
