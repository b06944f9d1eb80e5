/*
 * Builds, at run time, a proxy object that derives from ObjectTag and implements the given
 * interfaces. Each abstract interface method becomes a call to CInvokeManager.SendMethod with its
 * arguments, the proxy and the method name. The proxy is then passed as the sender to
 * AddConnection, which stores the connection state in m_Tag.
 */
using System;
using System.Threading;
using System.Reflection.Emit;
using System.Reflection;

namespace RemoteCommandHelper
{
	public class ObjectTag
	{
		public RemotingConnectionData m_Tag;
		public ObjectTag()
		{
			
		}
	}

	public class CProxyFactory
	{
		public static object CreateProxy(Type[] baseInterfaces)
		{
			AppDomain d = Thread.GetDomain();
			AssemblyName n = new AssemblyName();
			n.Name = "proxyAssembly";
			// Each call defines a new dynamic assembly and type.
			AssemblyBuilder b = d.DefineDynamicAssembly(n, AssemblyBuilderAccess.RunAndSave);
			ModuleBuilder m = b.DefineDynamicModule("proxyModule");
			TypeBuilder t = m.DefineType("proxyType", TypeAttributes.Public, typeof(ObjectTag));
			foreach (Type baseType in baseInterfaces)
			{
				t.AddInterfaceImplementation(baseType);

				ImplementAbstractMethods(baseType, t);
			}

			Type h = t.CreateType();
			object o = Activator.CreateInstance(h);
			return o;
		}

		private static void ImplementAbstractMethods(Type baseType, TypeBuilder typeBuilder)
		{
			MethodInfo[] aMethods = baseType.GetMethods();
			foreach (MethodInfo m in aMethods)
			{
				if (m.IsAbstract) // Find all abstract methods defined in the base class
				{
					// Build an array of the method's parameter types
					Type[] mPTypes = new Type[m.GetParameters().Length];
					for (int i = 0; i < m.GetParameters().Length; i++)
					{
						mPTypes[i] = m.GetParameters()[i].ParameterType;
					}

					// Start building the new method's code
					MethodBuilder mBuilder = typeBuilder.DefineMethod(m.Name, (m.Attributes ^ MethodAttributes.Abstract) | MethodAttributes.Virtual, m.ReturnType, mPTypes);
					// SendMethod's parameter order (args, o, sMethodName) fixes the push order
					// emitted below.
					MethodInfo mi = typeof(CInvokeManager).GetMethod("SendMethod");
					ILGenerator gen = mBuilder.GetILGenerator();

					// Creates an object array with one slot per parameter; each value is then
					// stored at its index.
					gen.Emit(OpCodes.Ldc_I4, m.GetParameters().Length);
					gen.Emit(OpCodes.Newarr,typeof(Object));
					for(int i = 0;i < m.GetParameters().Length;i++)
					{
						gen.Emit(OpCodes.Dup);
						gen.Emit(OpCodes.Ldc_I4, i);
						// Argument 0 is the proxy itself, so parameter i is argument i + 1.
						gen.Emit(OpCodes.Ldarg_S, (byte)(i + 1)); 
						if(m.GetParameters()[i].ParameterType.IsValueType)
						{
							// Value types must be boxed before they can be stored in an object
							// array.
							gen.Emit(OpCodes.Box, m.GetParameters()[i].ParameterType);
						}
						gen.Emit(OpCodes.Stelem_Ref);
					}

					gen.Emit(OpCodes.Ldarg_0);
					gen.Emit(OpCodes.Ldstr, m.Name);

					gen.EmitCall(OpCodes.Call, mi,null);
					gen.Emit(OpCodes.Ret); 

					// Binds the generated method to the interface method it implements.
					typeBuilder.DefineMethodOverride(mBuilder, m);
				}
			}
		}
	}
}
