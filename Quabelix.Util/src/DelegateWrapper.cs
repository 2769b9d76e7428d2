/*
 * Wraps any delegate so that calling it runs through one interceptor delegate fixed at
 * construction. The constructor checks the interceptor's shape and remembers its parameter type.
 * For each distinct delegate, Wrap compiles a lambda of that delegate's own type; its body calls
 * the interceptor with a parameterless closure that calls the original with the original
 * arguments. The compiled wrappers are cached in a concurrent dictionary keyed by the wrapped
 * delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;

namespace Quabelix.Util
{
    using System.Reflection;

    public class DelegateWrapper
    {
        private readonly Delegate interceptor;
        private readonly Type interceptorParamType;
        /// <summary>
        /// Keys use delegate equality, so delegates with the same target and method share one
        /// wrapper.
        /// </summary>
        private readonly ConcurrentDictionary<Delegate, Delegate> wrappedDelegateCache = new ConcurrentDictionary<Delegate, Delegate>();

        public DelegateWrapper(Delegate interceptor)
        {
            if (interceptor == null)
            {
                throw new ArgumentNullException(nameof(interceptor));
            }

            // Invoke must take one parameter of a concrete delegate type that has no arguments and
            // returns what the interceptor returns. Action<Action> and Func<Func<int>, int> pass;
            // Action<Action<int>> and Func<Func<int>, string> are rejected.
            MethodInfo interceptorType = interceptor.GetType().GetMethod("Invoke");
            ParameterInfo[] parameters = interceptorType.GetParameters();
            if (parameters.Length != 1)
            {
                throw new ArgumentException("Interceptor must accept exactly one parameter, which must be of delegate type.", nameof(interceptor));
            }

            this.interceptorParamType = parameters[0].ParameterType;
            if (!typeof(Delegate).IsAssignableFrom(this.interceptorParamType) || this.interceptorParamType == typeof(Delegate))
            {
                throw new ArgumentException($"Interceptor parameter must be of type derived from {typeof(Delegate)}", nameof(interceptor));
            }

            MethodInfo interceptorParamMethod = this.interceptorParamType.GetMethod("Invoke");
            ParameterInfo[] interceptorParamParams = interceptorParamMethod.GetParameters();
            if (interceptorParamParams.Length != 0)
            {
                throw new ArgumentException("Interceptor parameter must be a parameterless delegate", nameof(interceptor));
            }

            if (interceptorType.ReturnType != interceptorParamMethod.ReturnType)
            {
                throw new ArgumentException("Interceptor parameter must have same return type as interceptor", nameof(interceptor));
            }

            this.interceptor = interceptor;
        }

        public Delegate Wrap(Delegate wrapped, Type delegateType)
        {
            // wrapped is checked first, so passing null to the one-argument overload reports the
            // null delegate rather than the null type.
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }

            if (delegateType == null)
            {
                throw new ArgumentNullException(nameof(delegateType));
            }

            if (!typeof(Delegate).IsAssignableFrom(delegateType) || delegateType == typeof(Delegate))
            {
                throw new ArgumentException($"Can only wrap delegates derived from {typeof(Delegate)}", nameof(delegateType));
            }

            if (!delegateType.IsInstanceOfType(wrapped))
            {
                throw new ArgumentException($"Delegate {wrapped} is incompatible with delegate type {delegateType}", nameof(wrapped));
            }

            // Under contention GetOrAdd may run the factory more than once, but only one result is
            // stored and returned to every caller.
            return this.wrappedDelegateCache.GetOrAdd(
                wrapped,
                _ =>
                {
                    MethodInfo method = delegateType.GetMethod("Invoke");
                    ParameterExpression[] wrappedParameters = method.GetParameters().Select((x, idx) => Expression.Parameter(x.ParameterType, $"arg{idx}")).ToArray();
                    // Builds (arg0..argN) => interceptor(() => wrapped(arg0..argN)). The inner
                    // lambda closes over the arguments, and the interceptor's return value becomes
                    // the wrapper's result.
                    return Expression.Lambda(
                        wrapped.GetType(),
                        Expression.Invoke(
                            Expression.Constant(this.interceptor),
                            Expression.Lambda(
                                this.interceptorParamType,
                                Expression.Invoke(
                                    Expression.Constant(wrapped),
                                    wrappedParameters.ToArray()))),
                        wrappedParameters)
                        .Compile();
                });
        }

        public T Wrap<T>(T wrapped)
            where T : Delegate
        {
            // The compiled lambda has the wrapped instance's runtime type, and a delegate type is
            // sealed, so that type is T and the cast holds.
            return (T)this.Wrap(wrapped, typeof(T));
        }

        public Delegate Wrap(Delegate wrapped)
        {
            return this.Wrap(wrapped, wrapped?.GetType());
        }
    }
}
