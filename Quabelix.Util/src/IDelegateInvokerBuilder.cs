/*
 * Contract that produces a TypeInfo, built either from an existing delegate or from a return type
 * plus parameter types.
 */
using System;
using System.Reflection;

namespace Quabelix.Util
{
    public interface IDelegateInvokerBuilder
    {
        TypeInfo CreateDelegateInvoker(Delegate @delegate);

        TypeInfo CreateDelegateInvoker(Type returnType, Type[] parameterTypes);
    }
}
