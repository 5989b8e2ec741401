/*
 * Gives the runtime a fallback when it cannot bind Newtonsoft.Json; the hook answers for that name
 * alone. It first reuses an assembly already loaded in the AppDomain whose version is at least the
 * one requested. Failing that, it probes the plugin's own folder and then its parent for
 * Newtonsoft.Json.dll. Any other name, or any exception, yields null, so the normal load failure
 * applies.
 */
using System;
using System.IO;
using System.Reflection;

namespace TelriDex.MetaKit.AmiPlugin
{
    internal static class AssemblyResolver
    {
        private static bool _installed;

        public static void Install()
        {
            // The flag keeps the handler from being attached twice when Install is called again.
            if (_installed) return;
            _installed = true;

            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            }
            catch { }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var requested = new AssemblyName(args.Name);
                if (!string.Equals(requested.Name, "Newtonsoft.Json", StringComparison.OrdinalIgnoreCase))
                    return null;

                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = loaded.GetName();
                    if (!string.Equals(name.Name, requested.Name, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (requested.Version == null || (name.Version != null && name.Version >= requested.Version))
                        return loaded;
                }
                var selfDir = System.IO.Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
                if (string.IsNullOrEmpty(selfDir))
                    return null;

                // The plugin folder is probed before its parent, and the first file with a high
                // enough version is loaded.
                var candidates = new[]
                {
                    selfDir,
                    System.IO.Path.GetDirectoryName(selfDir),
                };

                foreach (var dir in candidates)
                {
                    if (string.IsNullOrEmpty(dir)) continue;
                    var path = System.IO.Path.Combine(dir, requested.Name + ".dll");
                    if (!File.Exists(path)) continue;

                    var candidate = AssemblyName.GetAssemblyName(path);
                    if (requested.Version == null || (candidate.Version != null && candidate.Version >= requested.Version))
                        return Assembly.LoadFrom(path);
                }
            }
            catch { }

            return null;
        }
    }
}
