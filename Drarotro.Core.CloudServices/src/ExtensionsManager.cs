/*
 * Uses MEF to find and create every exported implementation of an interface type T, with one
 * shared instance for each closed generic type. Plugins and LoadPluginsFrom both create that
 * instance lazily. Its constructor checks that T is an interface and calls LoadPlugins, which
 * builds directory catalogs and composes the object so the ImportMany field is filled. Whichever
 * entry point runs first fixes the search folder, and later calls return the same collection.
 * Composition and assembly-load failures become an UnexpectedException that carries every inner
 * message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using Drarotro.Core.Exceptions;

namespace Drarotro.Core.CloudServices
{
    /// <summary>
    /// Import implementations and export a flexible pipeline based on Managed Extensible Framework (MEF) 
    /// </summary>
    public class ExtensionsManager<T>
    {
        #region Fields

        /// <summary>
        /// Filled by ComposeParts in LoadPlugins with one object for each export of T found in the
        /// catalogs.
        /// </summary>
        [ImportMany]
        private IEnumerable<T> plugins;

        /// <summary>
        /// Because this field is static in a generic class, each T gets its own instance. It stays
        /// null until a constructor finishes, so a load that threw is tried again on the next call.
        /// </summary>
        private static ExtensionsManager<T> instance;

        #endregion Fields

        #region Constructors

        private ExtensionsManager()
        {
            if (!typeof(T).IsInterface)
                throw new NotSupportedException("'{0}' is an invalid type. Only interface types are supported.".FormatText(typeof(T).FullName));

            // An empty path makes LoadPlugins scan the application base directory itself and also
            // the private search path.
            LoadPlugins(string.Empty);
        }

        private ExtensionsManager(string path)
        {
            if (!typeof(T).IsInterface)
                throw new NotSupportedException("'{0}' is an invalid type. Only interface types are supported.".FormatText(typeof(T).FullName));

            LoadPlugins(path);
        }

        #endregion Constructors

        #region Properties

        public static IEnumerable<T> Plugins
        {
            get
            {
                if (instance == null)
                    instance = new ExtensionsManager<T>();

                return instance.plugins;
            }
        }

        #endregion Properties

        #region Methods
        
        /// <summary>
        /// Initializes multiple instances of objects found in a specific path.
        /// </summary>
        /// <param name="path">The folder path.</param>
        /// <returns>A generic list of instances found in the specified assembly path.</returns>
        /// <exception cref="T:Drarotro.Core.Exceptions.UnexpectedException">A non-specified exception.</exception>
        public static IEnumerable<T> LoadPluginsFrom(string path)
        {
            // The path matters only for the first load. If Plugins or an earlier call already
            // created the instance, this returns that instance's plugins and ignores the argument.
            if (instance == null)
                instance = new ExtensionsManager<T>(path);

            return instance.plugins;
        }

        private void LoadPlugins(string path)
        {
            AggregateCatalog catalog = new AggregateCatalog();
            // Path.Combine with a relative path gives a subfolder of the base directory, so
            // "Plugins" becomes BaseDirectory\Plugins. An absolute path is used as it is.
            catalog.Catalogs.Add(new DirectoryCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)));
            
            string privatePath = AppDomain.CurrentDomain.RelativeSearchPath;
            // The domain's private search path is added only for the default load with an empty
            // path.
            if (!string.IsNullOrEmpty(privatePath) && string.IsNullOrEmpty(path))
            {
                catalog.Catalogs.Add(new DirectoryCatalog(privatePath));
            }

            CompositionContainer container = new CompositionContainer(catalog);

            try
            {
                // Exports from all catalogs in the aggregate are merged into the single ImportMany
                // field.
                container.ComposeParts(this);
            }
            catch (CompositionException compositionError)
            {
                string message = "An error occurred while creating the assembly catalog.";

                foreach (var error in compositionError.Errors)
                {
                    message += Environment.NewLine;
                    message += error.Exception.Message;
                }

                throw new UnexpectedException(message);
            }
            catch (System.Reflection.ReflectionTypeLoadException rtlex)
            {
                string message = "An error occurred while loading assembly.";

                foreach (Exception ex in rtlex.LoaderExceptions)
                {
                    message += Environment.NewLine;
                    message += ex.Message;
                }

                throw new UnexpectedException(message);
            }
        }

        #endregion Methods
    }
}
