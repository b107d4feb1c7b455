/*
 * Installs a module from a ZIP package passed in as bytes. The package is written to a temporary
 * file. The module name comes from a *.webapi.dll entry or from package.xml, and every entry path
 * must stay inside the module's folder. If the module already has a folder, its contents move to a
 * time-stamped backup folder before extraction, and the module is then registered with
 * BrokerConfiguration. All folder paths are built through CombineWithinDirectory, so a name that
 * resolves outside its base folder raises an exception instead of producing a path.
 */
using BxServiceLib.Base;
using BxServiceLib.Web;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BxServiceBroker.Admin.Data;
using Ionic.Zip;

namespace BxServiceBroker.Broker
{
    // installs modules uploaded as ZIP packages
    public class BxSBModuleInstaller
    {
        /// <summary>
        /// Module and backup folders are created below the path Util.GetCommonApplicationDataPath
        /// returns for this sub-path.
        /// </summary>
        protected const string USERDATASUBDIR = @"BX\BX Service Broker";
        /// <summary>
        /// An entry ending in this suffix, compared ignoring case, names the module:
        /// "Sales.webapi.dll" gives "Sales".
        /// </summary>
        protected const string DEFAULTWEBAPIDLLSUFFIX = ".webapi.dll";
        protected const string MODULESSUBDIR = "Modules";
        protected const string BACKUPMODULESSUBDIR = @"Modules\backup";
        /// <summary>
        /// Only an entry with exactly this name is read. Its ModuleName element takes precedence
        /// over the name taken from a DLL entry.
        /// </summary>
        protected const string PACKAGEINFOXML = "package.xml";

        /// <summary>
        /// The backup folder name is the module name followed directly by the local time in
        /// yyyyMMdd-HHmmss form. Two installs of one module within the same second therefore get
        /// the same backup folder.
        /// </summary>
        public static string GetBackupDirectoryForModule(string moduleName)
        {
            string backupdir = System.IO.Path.Combine(Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), BACKUPMODULESSUBDIR);
            backupdir = CombineWithinDirectory(backupdir, moduleName + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            return backupdir;
        }
        /// <summary>
        /// Resolves both paths to full form and requires the result to start with the base plus one
        /// separator. "..\x" or a rooted name lands outside and throws. An empty name also throws,
        /// because the result equals the base, which lacks the trailing separator.
        /// </summary>
        private static string CombineWithinDirectory(string baseDir, string name)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string result = System.IO.Path.Combine(baseDir, name);
            if (!Path.GetFullPath(result).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Invalid module name: " + name);
            return result;
        }
        /// <summary>
        /// A trailing ".dll" is cut after the containment check, so "Sales.dll" and "Sales" share
        /// the folder Modules\Sales.
        /// </summary>
        public static string GetDirectoryForModule(string moduleName)
        {
            string result = System.IO.Path.Combine(Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), MODULESSUBDIR);
            result = CombineWithinDirectory(result, moduleName);
            if (result.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
                result = result.Substring(0, result.Length - ".dll".Length);
            return result;
        }
        /// <summary>
        /// Recurses into subfolders first, then moves the files, so the tree of source is rebuilt
        /// under dest. Folders in source stay behind, emptied. File.Move throws if a file of that
        /// name already exists in dest.
        /// </summary>
        protected static void MoveDirectoryContents(string source, string dest)
        {
            if (!Directory.Exists(dest))
                Directory.CreateDirectory(dest);
            foreach (string dir in Directory.GetDirectories(source))
            {
                string dirpart = dir;
                if (dirpart.Contains(Path.DirectorySeparatorChar))
                {
                    // Keeps only the last path segment, so the subfolder name can be joined to
                    // both source and dest.
                    dirpart = dirpart.Substring(dirpart.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                }
                MoveDirectoryContents(Path.Combine(source, dirpart), Path.Combine(dest, dirpart));
            }
            foreach (string file in Directory.GetFiles(source))
            {
                string filename = System.IO.Path.GetFileName(file);
                string filesource = Path.Combine(source, filename);
                string filedest = Path.Combine(dest, filename);
                File.Move(filesource, filedest);
            }
        }
        /// <summary>
        /// Deserializes from the stream's current position, so the caller must rewind the stream
        /// after writing to it.
        /// </summary>
        public static ModulePackageInfo ReadPackageInfo(System.IO.MemoryStream ms)
        {
            XmlSerializer s = new XmlSerializer(typeof(ModulePackageInfo));
            ModulePackageInfo result = (ModulePackageInfo)s.Deserialize(ms);
            return result;
        }
        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static string InstallModule(byte[] installerPackageData)
        {

            if (installerPackageData == null)
                throw new Exception("InstallerPackageData is null");

            Logger.Info("Module install started... (package is {0} bytes)",installerPackageData.Length);

            // The ZIP library opens the package from a file, so the bytes go to a temporary file
            // that the finally block deletes.
            string tempfilename = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllBytes(tempfilename, installerPackageData);
            ZipFile zipped = null;
            string moduleName = null;
            try
            {
                zipped = new ZipFile(tempfilename);

                // If several entries carry the suffix, the last one in the archive sets the name.
                foreach (Ionic.Zip.ZipEntry zipentry in zipped.Entries)
                {
                    if (zipentry.FileName.EndsWith(DEFAULTWEBAPIDLLSUFFIX, StringComparison.InvariantCultureIgnoreCase))
                    {
                        moduleName = zipentry.FileName.Substring(0, zipentry.FileName.Length - DEFAULTWEBAPIDLLSUFFIX.Length);
                    }
                }
                if (zipped.EntryFileNames.Contains(PACKAGEINFOXML))
                {
                    try
                    {
                        MemoryStream ms = new MemoryStream();
                        // The entry is extracted into memory and the stream rewound, so the XML
                        // loader reads it from its start.
                        zipped[PACKAGEINFOXML].Extract(ms);
                        ms.Position = 0;
                        XmlDocument doc = new XmlDocument();
                        doc.Load(ms);
                        XmlNode node = doc.SelectSingleNode("//ModuleName");
                        if (node != null)
                        {
                            moduleName = node.InnerText;
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Cannot read package xml data " + e.Message, e);
                    }
                }
                // Without a suffixed DLL entry and without a ModuleName element, nothing is
                // installed and the old module stays in place.
                if (moduleName == null)
                    throw new Exception("Cannot determine module name");
                if (moduleName.ToLower().EndsWith(".dll"))
                    moduleName = moduleName.Substring(0, moduleName.Length - ".dll".Length);
                Logger.Info(" Module name: " + moduleName);

                string modDir = GetDirectoryForModule(moduleName);
                Logger.Info(" Target directory: " + modDir);
                // Every entry must land inside the module directory, checked before the old module is moved away
                string modDirPath = Path.GetFullPath(modDir) + Path.DirectorySeparatorChar;
                // This check runs before the old module is touched, so a rejected package leaves
                // the installed module unchanged.
                foreach (Ionic.Zip.ZipEntry zipentry in zipped.Entries)
                {
                    if (!Path.GetFullPath(Path.Combine(modDir, zipentry.FileName)).StartsWith(modDirPath, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Invalid entry path: " + zipentry.FileName);
                }

                if (Directory.Exists(modDir))
                {
                    string backupDir = GetBackupDirectoryForModule(moduleName);
                    // Only the contents are moved. modDir itself stays and the CreateDirectory
                    // call after this leaves it in place.
                    MoveDirectoryContents(modDir, backupDir);
                }
                Directory.CreateDirectory(modDir);


                zipped.ExtractAll(modDir);
            }
            finally
            {
                zipped?.Dispose();
                File.Delete(tempfilename);
            }
            Logger.Info(" Extract done");

            // Registration happens only after extraction ends without an exception. A failure
            // anywhere above leaves the module unregistered.
            BrokerConfiguration.Me.RegisterInstalledModule(moduleName);

            Logger.Info("Module installed");

            return moduleName;
        }
    }
}
