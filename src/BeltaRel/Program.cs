using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace BeltaRel
{
    internal static class Program
    {
        /// <summary>
        /// Starts the viewer, with the picture given by a file association if any. Two flags run
        /// without it: the background-removal helper that the viewer starts as its own process,
        /// and the self-test.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "--remove-background")
            {
                // ViewerWindow.RemoveBackground reads the message from the error file when the
                // exit code is not 0.
                try
                {
                    using (var source = Engine.Load(args[1]))
                    using (var cut = BackgroundRemoval.Remove(source))
                        cut.Save(args[2], ImageFormat.Png);
                }
                catch (Exception e) { File.WriteAllText(args[3], e.Message); Environment.ExitCode = 1; }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0] == "--self-test")
            {
                // Both suites set the exit code to 1 on failure; their result files say what passed
                // or where it failed.
                Tests.Run();
                EditorFeatureTests.Run();
                int passed = 0;
                foreach (var suite in new[] { "tests", "editor-tests" })
                {
                    string result = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, suite, "result.txt"));
                    if (result.StartsWith("PASS")) passed++;
                    Console.WriteLine(suite + ": " + result);
                }
                Console.WriteLine("self-test: " + passed + " passed, " + (2 - passed) + " failed");
                return;
            }
            Application.Run(new ViewerWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
