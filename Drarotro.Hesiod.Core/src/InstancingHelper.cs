using System.Reflection;

namespace Drarotro.Hesiod.Core
{
    public static class InstancingHelper
    {
        /// <summary>
        /// Loads the assembly at assemblyPath and invokes the public static method
        /// nameSpace.className.methodName with the given arguments.
        /// </summary>
        public static object InvokeStaticOperation(string assemblyPath, string nameSpace, string className, string methodName, object[] args)
        {
            System.Type type = Assembly.LoadFrom(assemblyPath).GetType(nameSpace + "." + className, true);
            return type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }
    }
}
