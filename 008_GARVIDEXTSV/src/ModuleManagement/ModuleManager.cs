using log4net;

namespace GARVIDEX.TSV.ModuleManagement
{
    using System;
    using System.IO;
    using System.Reflection;
    /// <summary>
    /// Primary method for instantiating modules.
    /// </summary>
    public static class ModuleManager
    {
        /// <summary>
        /// Will search the provided assembly for classes that extend Module.
        /// </summary>
        /// <param name="fileName">Library Name (e.g. custom.dll)</param>
        /// <param name="log">Logging object to use.</param>
        /// <returns>Returns null if there is an runtime loading failure</returns>
        public static Module GetInstance(string fileName, ILog log)
        {
            Module instance = null;

            try
            {
                // CodeBase is a file URI, so it is converted to a local path before use.
                string dllPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                dllPath = dllPath + "\\" + fileName;
                
                log.Info("Loading module: " + dllPath);

                Assembly assembly = Assembly.LoadFile(dllPath);

                log.Debug("Extracting Types");
                Type[] types = assembly.GetTypes();
                
                log.Debug("Iterating Type Array");
                foreach (Type type in types)
                {
                    log.Debug("Checking BaseType Name");
                    if (type.BaseType != null)
                    {
                        // Only the base type name is compared, so only direct subclasses named
                        // Module match, and the first one found is created.
                        if (type.BaseType.Name == "Module")
                        {
                            log.Debug("Creating instance of module");
                            // The found type needs a public parameterless constructor; otherwise
                            // the exception is logged and null is returned.
                            instance = (Module)Activator.CreateInstance(type);
                            break;
                        }
                    }
                    else
                    {
                        log.Debug("Basetype was null?");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Caught Exception in getInstance(): " + ex.Message, ex);
            }          

            // Null here means the load failed or no matching type was found; callers must check
            // for it.
            return instance;
        }
    }
}
