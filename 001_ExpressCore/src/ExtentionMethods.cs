using System;
using System.Linq;
using System.Reflection;

namespace Express_Core
{
    public static class ExtentionMethods
    {
        /// <summary>
        /// Writes the exception, with where it was caught, to standard error.
        /// </summary>
        public static void Log(this Exception ex, string where = null)
        {
            RedefineImpossible.Extensions.Log(ex, where);
        }

        /// <summary>
        /// Calls the public static method of that name whose parameter count matches the arguments
        /// and returns its result.
        /// </summary>
        public static object CallStaticMethod(Type type, string methodName, object[] args)
        {
            int count = args == null ? 0 : args.Length;
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == count);
            if (method == null)
                throw new MissingMethodException(type.FullName, methodName);
            return method.Invoke(null, args);
        }
    }
}
