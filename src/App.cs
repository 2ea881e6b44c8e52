/*
 * Locates the program's own folder, reads a product identifier from a file beside it, and opens
 * per-user registry keys named after that identifier. RedirectClassesKey opens the current user's
 * Software\Classes key and asks Windows to treat it as HKEY_CLASSES_ROOT for this process, using
 * GetRegistryKeyHandle to reach the native handle.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace SPMExporter
{
    class App
    {
        /// <summary>
        /// Predefined HKEY_CLASSES_ROOT handle value; unchecked because 0x80000000 exceeds int
        /// range, so it becomes a negative int that IntPtr sign-extends as Windows expects.
        /// </summary>
        internal static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern long RegOverridePredefKey(IntPtr hkey, IntPtr hnewKey);

        private string _prodId;

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI with escaped characters, so a space arrives as %20 and is
                // restored by UnescapeDataString before the folder is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        public String ProdId
        {
            get
            {
                // Read once and cached; a missing file yields the built-in default, while other
                // read errors reach the caller.
                if (_prodId == null)
                {
                    string filename = Path.Combine(App.AssemblyDirectory, "prodid");
                    try
                    {
                         _prodId = File.ReadAllText(filename);
                    }
                    catch (FileNotFoundException)
                    {
                        _prodId = "SPM18";
                    }
                }

                return _prodId;
            }
        }

        private RegistryKey GetProductInfoKey()
        {
            return GetProductInfoKey(true);
        }

        private RegistryKey GetProductInfoKey(bool bWriteable)
        {
            string sRegEnterpriseKey = @"Software\Quatetec\Products\";
            RegistryKey reg = null;
            if (ProdId != null)
            {
                sRegEnterpriseKey += ProdId;
                
                reg = Registry.CurrentUser.OpenSubKey(sRegEnterpriseKey,
                 bWriteable);
                // Created when absent and then reopened, so the returned key honours bWriteable;
                // the key returned by CreateSubKey itself is not used.
                if (reg == null)
                {
                    Registry.CurrentUser.CreateSubKey(sRegEnterpriseKey);
                    reg = Registry.CurrentUser.OpenSubKey(sRegEnterpriseKey,
                   bWriteable);
                }
            }
            return reg;
        }

        public RegistryKey RedirectClassesKey(bool bWriteable)
        {
            string sClassesKey = @"Software\Classes";
            RegistryKey reg = Registry.CurrentUser.OpenSubKey(sClassesKey, bWriteable);
            IntPtr hkey = GetRegistryKeyHandle(reg);
            RegOverridePredefKey(HKEY_CLASSES_ROOT, hkey);
            return reg;
        }

        private IntPtr GetRegistryKeyHandle(RegistryKey registryKey)
        {
            // Reads RegistryKey's non-public hkey field by reflection to get the raw handle that
            // RegOverridePredefKey takes.
            return ((SafeHandle)typeof(RegistryKey).GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(registryKey)).DangerousGetHandle();
        }
    } //App
}
