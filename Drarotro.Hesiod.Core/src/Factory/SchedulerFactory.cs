/*
 * Creates an ISchedulerService by reflection from a "Class,Assembly" string: it splits the name,
 * loads the assembly and then instantiates the class.
 */
using System;
using System.Reflection;
using Drarotro.Hesiod.Core;
using Drarotro.Hesiod.Core.Scheduler;

namespace Drarotro.Hesiod.Core.Factory {
    public sealed class SchedulerFactory  {
        /// <summary>
        /// A classe não tem construtor público.
        /// </summary>
        private SchedulerFactory() { }

        public static ISchedulerService CreateScheduler(string typeName) {

            if (typeName == null || typeName.Length == 0)
                throw new ArgumentNullException("typeName");

            string assemblyClass, assemblyName;
            FactoryUtils.SplitType(typeName, out assemblyClass, out assemblyName);

            // Assembly.Load throws for a missing assembly, but an unknown class only yields null,
            // which is handled next.
            object assemblyInstance = Assembly.Load(assemblyName).CreateInstance(assemblyClass);

            if (assemblyInstance == null)
                throw new SchedulerFactoryException(typeName);

            // A class that does not implement ISchedulerService throws InvalidCastException here.
            return (ISchedulerService)assemblyInstance;
        }
    }
}
