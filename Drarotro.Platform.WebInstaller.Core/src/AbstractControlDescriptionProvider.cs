/*
 * Makes TypeDescriptor treat TAbstract as TBase, so reflection-type queries and instance creation
 * for TAbstract go to TBase. Every other type passes unchanged to the provider that was registered
 * for TAbstract before this one.
 */
using System;
using System.ComponentModel;

namespace Drarotro.Platform.WebInstaller.Core
{
    public class AbstractControlDescriptionProvider<TAbstract, TBase> : TypeDescriptionProvider
    {
        /// <summary>
        /// Wraps the existing provider so that non-matching calls keep their old behaviour.
        /// </summary>
        public AbstractControlDescriptionProvider() : 
            base(TypeDescriptor.GetProvider(typeof(TAbstract))) { }

        public override Type GetReflectionType(Type objectType, object instance)
        {
            if (objectType == typeof(TAbstract))
                return typeof(TBase);

            return base.GetReflectionType(objectType, instance);
        }

        public override Object CreateInstance(IServiceProvider provider, Type objectType, Type[] argTypes, Object[] args)
        {
            if (objectType == typeof(TAbstract))
                objectType = typeof(TBase);

            return base.CreateInstance(provider, objectType, argTypes, args);
        }
    }
}
