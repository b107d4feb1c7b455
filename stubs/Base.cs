// Stand-in for the maker's library BxServiceLib.Base: only what the broker calls.
using System;
using System.IO;

namespace BxServiceLib.Base
{
    public static class Util
    {
        /// <summary>CommonApplicationData (or the folder BX_COMMONAPPDATA names) joined with subdir.</summary>
        public static string GetCommonApplicationDataPath(string subdir, bool create)
        {
            string root = Environment.GetEnvironmentVariable("BX_COMMONAPPDATA");
            if (String.IsNullOrEmpty(root))
                root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string path = Path.Combine(root, subdir.Replace('\\', Path.DirectorySeparatorChar));
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace BxServiceLib.Web
{
    // Stand-in: the broker imports this namespace and calls nothing in it.
    public static class WebNamespace
    {
    }
}
