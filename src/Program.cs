/*
 * Command-line entry point that registers or unregisters a .NET assembly for COM under the current
 * user and records the outcome in a per-user product key. The first argument selects the action,
 * defaulting to registration, and the second names the library in the program's folder; any other
 * command does nothing. Both paths redirect HKEY_CLASSES_ROOT through App.RedirectClassesKey
 * before loading the assembly, so RegistrationServices writes into the current user's classes key.
 * Failures are reported in message boxes rather than by exit code.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace SPMExporter
{
    public class Program : Form
    {
        static App app;

        [STAThread]
        static void Main(string[] args)
        {
            app = new App();
            String AssemblyDirectory = App.AssemblyDirectory;
            // With no arguments, registration of the default library runs; for example
            // "-unregisterassembly Foo.dll" unregisters Foo.dll from the program folder.
            String command = (args.Length == 0 )? "-registerassembly" : args[0];
            String filename = (args.Length > 1)? args[1] : "KeychainManagerDLL.dll";

              if (command == "-registerassembly")
                {
                    try
                    {
                        if (!File.Exists(AssemblyDirectory + @"\" + filename))
                        {
                            MessageBox.Show("RegisterDLL failed: Not found: " +
                             AssemblyDirectory + @"\" + filename);
                            return;
                        }
                        // Must come before RegisterAssembly so its class entries go to the
                        // per-user key instead of needing machine-wide access.
                        app.RedirectClassesKey(true);
                        Assembly assem = Assembly.LoadFile(AssemblyDirectory + @"\" + filename);
                        RegistrationServices regAsm = new RegistrationServices();
                        // SetCodeBase records the file's location so COM can load the library from
                        // this folder without it being in the global assembly cache.
                        bool result = regAsm.RegisterAssembly(assem, AssemblyRegistrationFlags.SetCodeBase);
                        if (result)
                        {
                        String sRegEnterpriseKey = @"Software\Quatetec\Products\" + app.ProdId;
                        RegistryKey productKey = Registry.CurrentUser.OpenSubKey(sRegEnterpriseKey,
                            true);
                        if (productKey == null)
                        {
                            productKey = Registry.CurrentUser.CreateSubKey(sRegEnterpriseKey);
                        }
                        // Stored as a DWORD 1; the unregister path resets it to 0.
                        productKey.SetValue("ExporterDllIsRegistered", 1);
                        }
                        else
                        {
                            MessageBox.Show("RegisterDLL failed: returned false");

                           Console.WriteLine("Failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("RegisterDLL failed: " + ex.ToString());
                    }

                    return;
                }
                else if (command == "-unregisterassembly")
                {
                    try
                    {
                        app.RedirectClassesKey(true);
                        // Unlike registration there is no existence check here; a missing file
                        // makes LoadFile throw, which the catch below reports.
                        Assembly assem = Assembly.LoadFile(AssemblyDirectory + @"\" + filename);
                        RegistrationServices regAsm = new RegistrationServices();
                        bool result = regAsm.UnregisterAssembly(assem);
                        if (result)
                        {
                            // Cleared only on success, so the flag stops claiming a library that
                            // is no longer registered; a missing key has no flag to clear.
                            RegistryKey productKey = Registry.CurrentUser.OpenSubKey(
                                @"Software\Quatetec\Products\" + app.ProdId, true);
                            if (productKey != null)
                            {
                                productKey.SetValue("ExporterDllIsRegistered", 0);
                            }
                        }
                        else
                        {
                            MessageBox.Show("RegisterDLL unregister failed: returned false");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("RegisterDLL unregister failed: " + ex.ToString());
                    }

                    return;
                }
        }
  
    } // Program class
}
