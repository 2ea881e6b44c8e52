/*
 * Tests the program's entry point by calling its non-public static Main through reflection and
 * capturing the text of the message box it shows, then checks how App chooses its product id. A
 * WinForms timer closes every open form on each tick, so a modal box cannot block the test.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SPMExporter.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs Program.Main and returns the text of the message box it shows, closing every box
        /// as soon as it opens so that none can hang the run.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            string text = null;
            using (Timer timer = new Timer { Interval = 100 })
            {
                // A modal message box runs its own message loop, so this handler still fires while
                // Main is waiting inside Invoke.
                timer.Tick += (sender, e) =>
                {
                    // ToList copies the collection first, because closing forms while enumerating
                    // OpenForms would change it mid-loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Mono's message box form keeps its text in a private field.
                        FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // If several forms are open, only the last one's text is kept; without the
                        // Mono field this yields null.
                        text = (string)field?.GetValue(form);
                        form.Close();
                    }
                };
                timer.Start();
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { args });
            }
            return text;
        }

        [Fact]
        public void RegisterWithoutArgumentsReportsTheMissingDefaultFile()
        {
            // The expected path uses a backslash separator, so the assertion pins that exact form
            // of the path.
            Assert.Equal("RegisterDLL failed: Not found: " + App.AssemblyDirectory + @"\KeychainManagerDLL.dll", RunMain());
        }

        [Fact]
        public void UnregisterReportsItsFailure()
        {
            Assert.StartsWith("RegisterDLL unregister failed: ", RunMain("-unregisterassembly", "Missing.dll"));
        }

        [Fact]
        public void ProdIdIsTheFileTextElseTheDefault()
        {
            string filename = Path.Combine(App.AssemblyDirectory, "prodid");
            try
            {
                File.WriteAllText(filename, "SPM99");
                Assert.Equal("SPM99", new App().ProdId);
            }
            finally
            {
                // Deleting in finally removes the file even when the assertion fails, so the last
                // check sees no file and expects the default.
                File.Delete(filename);
            }
            Assert.Equal("SPM18", new App().ProdId);
        }
    }
}
