/*
 * Turns a MethodInfo into a FastInvokeHandler built from emitted IL, caching one delegate per
 * MethodInfo in a synchronized Hashtable. The delegate unboxes each array element into a typed
 * local and calls the method on the cast target. It boxes the return value, using null for void,
 * then copies by-ref locals back into the array.
 */
using System.Reflection.Emit;

using Welrano.Net;
using Welrano.Net.Network;
using Welrano.Net.Network.Protocols;

namespace Welrano.Net.ServiceFramework
{
  public delegate object FastInvokeHandler(object target,object[] paramters);
}

namespace Welrano.Net.ServiceFramework
{
  using System;
  using System.Reflection;

  /// <summary>
  /// Builds a FastInvokeHandler for a method with System.Reflection.Emit, once a method, so a
  /// call costs no reflection. By-ref arguments are written back into the array.
  /// </summary>
  public class FastInvoker
  {
    private static System.Collections.Hashtable _invokers = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());

    public static FastInvokeHandler GetMethodInvoker(MethodInfo methodInfo)
    {
      // Concurrent first calls can each build an invoker; the last store wins, and both delegates
      // behave alike.
      FastInvokeHandler invoker = _invokers[methodInfo] as FastInvokeHandler;

      if (invoker == null)
      {
        invoker = CreateMethodInvoker(methodInfo);
        _invokers[methodInfo] = invoker;
      }

      return invoker;
    }

    private static FastInvokeHandler CreateMethodInvoker(MethodInfo methodInfo)
    {
      // Passing true skips visibility checks, so the emitted IL may call non-public methods.
      DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), new Type[] { typeof(object), typeof(object[]) }, methodInfo.DeclaringType.Module, true);
      ILGenerator il = dynamicMethod.GetILGenerator();
      ParameterInfo[] ps = methodInfo.GetParameters();
      LocalBuilder[] locals = new LocalBuilder[ps.Length];

      for (int i = 0; i < ps.Length; i++)
      {
        // For a by-ref parameter such as ref int, the local is an int, and its address is passed
        // later.
        Type type = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
        locals[i] = il.DeclareLocal(type);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldc_I4, i);
        il.Emit(OpCodes.Ldelem_Ref);
        // Unbox_Any casts reference types and unboxes value types, so a mistyped element, or a
        // null for a value-type parameter, throws at call time.
        il.Emit(OpCodes.Unbox_Any, type);
        il.Emit(OpCodes.Stloc, locals[i]);
      }

      if (!methodInfo.IsStatic)
      {
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, methodInfo.DeclaringType);
      }

      for (int i = 0; i < ps.Length; i++)
      {
        il.Emit(ps[i].ParameterType.IsByRef ? OpCodes.Ldloca_S : OpCodes.Ldloc, locals[i]);
      }

      il.EmitCall(methodInfo.IsStatic || methodInfo.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, methodInfo, null);

      if (methodInfo.ReturnType == typeof(void))
      {
        il.Emit(OpCodes.Ldnull);
      }
      else if (methodInfo.ReturnType.IsValueType)
      {
        il.Emit(OpCodes.Box, methodInfo.ReturnType);
      }

      // The return value waits on the stack while each by-ref local is boxed if needed and stored
      // back at its index. For int.TryParse(s, out n), args[1] then holds the parsed int.
      for (int i = 0; i < ps.Length; i++)
      {
        if (ps[i].ParameterType.IsByRef)
        {
          il.Emit(OpCodes.Ldarg_1);
          il.Emit(OpCodes.Ldc_I4, i);
          il.Emit(OpCodes.Ldloc, locals[i]);
          if (locals[i].LocalType.IsValueType)
          {
            il.Emit(OpCodes.Box, locals[i].LocalType);
          }
          il.Emit(OpCodes.Stelem_Ref);
        }
      }

      il.Emit(OpCodes.Ret);

      return (FastInvokeHandler)dynamicMethod.CreateDelegate(typeof(FastInvokeHandler));
    }
  }
}
