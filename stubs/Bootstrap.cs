// Stand-in for the protector's start-up runtime (Bootstrap, StartupGuard): the original build
// ran its own preparation code at these calls; this build has nothing to prepare, so they do
// nothing but list an assembly's resource names.
using System.Collections.Generic;
using System.Reflection;

namespace Templating
{
    internal static class Bootstrap
    {
        public static void Initialize()
        {
        }

        /// <summary>The names of the resources embedded in the assembly.</summary>
        public static IEnumerable<string> jgu(Assembly assembly)
        {
            return assembly.GetManifestResourceNames();
        }
    }

    internal static class StartupGuard
    {
        public static void Prepare()
        {
        }
    }
}
