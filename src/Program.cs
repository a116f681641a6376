/*
 * Starts the Windows Forms app with MainForm. It first registers a resolver so that NPOI and its
 * helper libraries can load from resources embedded in this executable.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DbEditor
{
    static class Program
    {
        private static readonly string[] EmbeddedAssemblies = new string[]
        {
            "NPOI",
            "ICSharpCode.SharpZipLib",
            "BouncyCastle.Crypto"
        };

        [STAThread]
        static void Main()
        {
            // AssemblyResolve fires only after normal probing fails. Registering it before
            // MainForm is created covers the first use of the listed libraries.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName asmName = new AssemblyName(args.Name);
            string requestedName = asmName.Name;

            foreach (string prefix in EmbeddedAssemblies)
            {
                // This is a prefix match, so any assembly whose name starts with a listed entry is
                // also tried.
                if (requestedName.StartsWith(prefix))
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // Both the bare name and the "DbEditor."-prefixed name are tried as resource
                    // names.
                    string[] resourceNames = new string[]
                    {
                        requestedName + ".dll",
                        "DbEditor." + requestedName + ".dll"
                    };
                    foreach (string resourceName in resourceNames)
                    {
                        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (stream != null)
                            {
                                byte[] data = new byte[stream.Length];
                                stream.Read(data, 0, data.Length);
                                return Assembly.Load(data);
                            }
                        }
                    }
                }
            }

            // Returning null lets the runtime raise its normal load failure.
            return null;
        }
    }
}
