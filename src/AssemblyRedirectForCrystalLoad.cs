/*
 * Helps the runtime find CrystalDecisions assemblies by hooking AppDomain.AssemblyResolve and
 * loading the DLL straight from fixed 13.0.2000.0 folders under the Windows GAC_MSIL directory.
 * SetupResolver attaches the handler. After that, each failed lookup for a name with that prefix
 * tries the neutral-culture folder, then the "en" folder. If neither file exists, the handler
 * returns null and the normal load failure stands.
 */
using System;
using System.Reflection;
using System.IO;

namespace BxServiceBroker
{
    public static class AssemblyRedirectForCrystalLoad
    {
        /// <summary>
        /// Stops repeated SetupResolver calls from attaching the handler more than once; the check
        /// and set are not synchronised.
        /// </summary>
        static bool _resolverWasSetup;

        public static void SetupResolver()
        {
            if (!_resolverWasSetup)
            {
                _resolverWasSetup = true;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            }
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // crystal uses a particular version, find and redirect the loader to it
            try
            {
                if (args.Name.StartsWith("CrystalDecisions."))
                {
                    // The simple name is the text before the first comma of the display name, e.g.
                    // "CrystalDecisions.Shared, Version=13.0.2000.0, Culture=neutral" gives
                    // "CrystalDecisions.Shared".
                    string fName = args.Name.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    var asm = GetIfExist(fName, @"\assembly\GAC_MSIL\" + fName + @"\13.0.2000.0__692fbea5521e1304\");
                    if (asm != null) return asm;

                    asm = GetIfExist(fName, @"\assembly\GAC_MSIL\" + fName + @"\13.0.2000.0_en_692fbea5521e1304\");
                    if (asm != null) return asm;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static Assembly GetIfExist(string fileName, string subFolder)
        {
            // The path is the Windows folder, then the subfolder, then the simple name plus
            // ".dll".
            string fullPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + subFolder + fileName + ".dll";
            if (File.Exists(fullPath))
            {
                return Assembly.LoadFile(fullPath);
            }

            return null;
        }
    }
}
