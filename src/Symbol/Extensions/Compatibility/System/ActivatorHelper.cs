/*
 * Creates an object by finding the constructor whose parameter types match the runtime types of
 * the given arguments, then invoking it with those arguments.
 */
using System;
using System.Reflection;

namespace Symbol.Extensions.Compatibility.System
{
    public static class ActivatorHelper
    {
        public static object CreateInstance(Type t, params object[] args)
        {
            try
            {
                // The arguments ("a", 5), for example, look up a constructor taking (String,
                // Int32). If no such constructor exists, a MissingMethodException is thrown. A null
                // argument has no type, so the default binder then matches it to any parameter that
                // can hold null.
                Type[] types = new Type[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    types[i] = args[i] == null ? null : args[i].GetType();
                }

                object state;
                ConstructorInfo constructor = Array.IndexOf(types, null) < 0 ? t.GetConstructor(types)
                    : (ConstructorInfo)Type.DefaultBinder.BindToMethod(BindingFlags.Instance | BindingFlags.Public, t.GetConstructors(), ref args, null, null, null, out state);
                if (constructor == null)
                {
                    throw new MissingMethodException();
                }

                return constructor.Invoke(args);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
