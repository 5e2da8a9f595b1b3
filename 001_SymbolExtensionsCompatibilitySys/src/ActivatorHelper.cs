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
                // Int32). If no such constructor exists, a MissingMethodException is thrown.
                Type[] types = new Type[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    types[i] = args[i] == null ? null : args[i].GetType();
                }

                ConstructorInfo constructor = t.GetConstructor(types);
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
