/*
 * Emits runtime classes that record a call's arguments when constructed and replay them later on
 * the delegate passed to Invoke. All types from one builder live in a single collectible dynamic
 * assembly, each under a new GUID name. A generated constructor takes the given parameter types
 * and boxes each argument into a private object array. Invoke(Delegate) passes that array to
 * DynamicInvoke and converts the result. Callers create an instance by reflection with the
 * arguments, then call Invoke with a matching delegate.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Quabelix.Util
{
    public class DelegateInvokerBuilder : IDelegateInvokerBuilder
    {
        /// <summary>
        /// Shared by every CreateDelegateInvoker call; RunAndCollect lets the runtime unload the
        /// assembly once nothing refers to its types.
        /// </summary>
        private readonly ModuleBuilder moduleBuilder;

        public DelegateInvokerBuilder()
        {
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(Guid.NewGuid().ToString()), AssemblyBuilderAccess.RunAndCollect);
            this.moduleBuilder = assemblyBuilder.DefineDynamicModule(Guid.NewGuid().ToString());
        }

        public TypeInfo CreateDelegateInvoker(Delegate @delegate)
        {
            if (@delegate == null)
            {
                throw new ArgumentNullException(nameof(@delegate));
            }

            MethodInfo delegateMethod = @delegate.Method;
            // Uses the target method's signature, so the constructor's parameters mirror the
            // method the delegate points at.
            return this.CreateDelegateInvoker(delegateMethod.ReturnType, delegateMethod.GetParameters().Select(pi => pi.ParameterType).ToArray());
        }

        public TypeInfo CreateDelegateInvoker(Type returnType, Type[] parameterTypes)
        {
            // A null return type is treated as void, which gives the non-generic IDelegateInvoker.
            if (returnType == null)
            {
                returnType = typeof(void);
            }

            if (parameterTypes == null)
            {
                throw new ArgumentNullException(nameof(parameterTypes));
            }

            TypeBuilder typeBuilder = this.moduleBuilder.DefineType(Guid.NewGuid().ToString(), TypeAttributes.Public);

            // Void maps to IDelegateInvoker and any other type T maps to IDelegateInvoker<T>, so
            // the emitted Invoke returns exactly that type.
            Type delegateInvokerInterfaceType = returnType == typeof(void)
                ? typeof(IDelegateInvoker)
                : typeof(IDelegateInvoker<>).MakeGenericType(returnType);
            typeBuilder.AddInterfaceImplementation(delegateInvokerInterfaceType);

            FieldBuilder paramsFieldBuilder = typeBuilder.DefineField("params", typeof(object[]), FieldAttributes.InitOnly | FieldAttributes.Private);
            GenerateConstructor(typeBuilder, paramsFieldBuilder, parameterTypes);

            GenerateInvokeMethod(typeBuilder, paramsFieldBuilder, returnType);

            return typeBuilder.CreateTypeInfo();
        }

        private static void GenerateConstructor(TypeBuilder typeBuilder, FieldInfo paramsField, Type[] parameterTypes)
        {
            // Family combined with FamANDAssem gives public access, and the parameters are exactly
            // parameterTypes.
            ConstructorBuilder ctorBuilder = typeBuilder.DefineConstructor(MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.HideBySig | MethodAttributes.Family | MethodAttributes.FamANDAssem, CallingConventions.Standard, parameterTypes);
            ILGenerator ilGenerator = ctorBuilder.GetILGenerator();

            // Allocates this.params with one slot per parameter before chaining to the object
            // constructor.
            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Ldc_I4, parameterTypes.Length);
            ilGenerator.Emit(OpCodes.Newarr, typeof(object));
            ilGenerator.Emit(OpCodes.Stfld, paramsField);

            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
            ilGenerator.Emit(OpCodes.Nop);
            ilGenerator.Emit(OpCodes.Nop);

            // Argument 0 is this, so parameter i loads as argument i + 1. For (int, string),
            // params[0] gets the boxed int and params[1] gets the string reference.
            for (int i = 0; i < parameterTypes.Length; i++)
            {
                ilGenerator.Emit(OpCodes.Ldarg_0);
                ilGenerator.Emit(OpCodes.Ldfld, paramsField);
                ilGenerator.Emit(OpCodes.Ldc_I4_S, (sbyte)i);
                ilGenerator.Emit(OpCodes.Ldarg_S, (sbyte)(i + 1));
                if (parameterTypes[i].IsValueType)
                {
                    ilGenerator.Emit(OpCodes.Box, parameterTypes[i]);
                }

                ilGenerator.Emit(OpCodes.Stelem_Ref);
            }

            ilGenerator.Emit(OpCodes.Ret);
        }

        private static void GenerateInvokeMethod(TypeBuilder typeBuilder, FieldInfo paramsField, Type returnType)
        {
            // Named after the interface's Invoke and marked virtual, final and new-slot so it can
            // implement the interface method; its one argument is the delegate to replay on.
            MethodBuilder methodBuilder = typeBuilder.DefineMethod(
                nameof(IDelegateInvoker.Invoke),
                MethodAttributes.NewSlot | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.FamANDAssem | MethodAttributes.VtableLayoutMask,
                returnType,
                new[] { typeof(Delegate) });
            ILGenerator ilGenerator = methodBuilder.GetILGenerator();

            ilGenerator.Emit(OpCodes.Ldarg_1);
            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Ldfld, paramsField);
            // DynamicInvoke throws if the stored arguments don't fit the delegate's parameters,
            // and it wraps the target's exceptions in TargetInvocationException.
            ilGenerator.Emit(OpCodes.Callvirt, typeof(Delegate).GetMethod(nameof(Delegate.DynamicInvoke)));

            // DynamicInvoke returns object. For void the result is discarded, a value type is
            // unboxed, another reference type is cast, and object stays as it is.
            if (returnType == typeof(void))
            {
                ilGenerator.Emit(OpCodes.Pop);
            }
            else if (returnType.IsValueType)
            {
                ilGenerator.Emit(OpCodes.Unbox_Any, returnType);
            }
            else if (returnType != typeof(object))
            {
                ilGenerator.Emit(OpCodes.Castclass, returnType);
            }

            ilGenerator.Emit(OpCodes.Ret);
        }
    }
}
