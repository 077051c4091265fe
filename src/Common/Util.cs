using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Ixtelin.Emily.Common
{
    public static class Util
    {
        /// <summary>
        /// The last folder of a path: "C:\a\AM_123\" and "C:\a\AM_123" both give "AM_123".
        /// </summary>
        public static string LastDirectoryName(string path)
        {
            return new DirectoryInfo(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
        }

        /// <summary>
        /// The running program's executable, to start again once an update is installed.
        /// </summary>
        public static string GetProcessExeName()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            return (entry != null) ? entry.Location : Process.GetCurrentProcess().MainModule.FileName;
        }
    }
}
