using System.Reflection;

namespace SQLDocumentationX
{
    /// <summary>
    /// Reads this assembly's own title, version and copyright, which head every script.
    /// </summary>
    internal static class Utility
    {
        private static readonly Assembly assembly = typeof(Utility).Assembly;

        public static string AssemblyTitle()
        {
            return assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
        }

        public static string Version()
        {
            return assembly.GetName().Version.ToString();
        }

        public static string AssemblyCopyright()
        {
            return assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        }
    }
}
