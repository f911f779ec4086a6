/*
 * Loads dependency DLLs that are embedded as manifest resources in the executable, then creates
 * and runs the WPF application. Main hooks AssemblyResolve before anything else, so when a library
 * is missing its file name is matched against the resource names and the assembly is loaded from
 * the resource bytes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // Hooked before App is created, so the XAML and window code can already resolve
            // assemblies from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            App app = new();
            app.InitializeComponent();
            app.Run();
        }
        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            string dllName = assemblyName.Name + ".dll";

            // Matched by suffix, so a resource whose name ends in Foo.dll serves a request for
            // Foo; the first match wins.
            var resources = executingAssembly
            .GetManifestResourceNames()
            .Where(s => s.EndsWith(dllName));

            if (resources.Any())
            {
                string resourceName = resources.First();
                using var stream = executingAssembly.GetManifestResourceStream(resourceName);

                if (stream is null)
                {
                    return null;
                }

                byte[] block = new byte[stream.Length];

                try
                {
                    stream.Read(block, 0, block.Length);
                    return Assembly.Load(block);
                }
                catch (IOException)
                {
                    return null;
                }
                catch (BadImageFormatException)
                {
                    return null;
                }
            }
            return null;
        }
    }
}
