using System.IO;

namespace Hashing
{
    internal static class AppPaths
    {
        /// <summary>
        /// The folder of the program's own assembly, ending with '/'. jws.conf, os.def and the
        /// default logs/ folder are looked for there.
        /// </summary>
        public static string GetBaseDirectory()
        {
            return Path.GetDirectoryName(typeof(AppPaths).Assembly.Location) + "/";
        }
    }
}
