/*
 * Starts a program whose assemblies are bundled in a package embedded as a manifest resource of
 * the entry assembly. Main installs a resolver that answers assembly requests from assemblies
 * already loaded, then loads a fixed list of dependencies, trying a load by name first and falling
 * back to the package. It then loads the entry-point assembly from the package and invokes its
 * static Main with the open package and the arguments. The package stays open until that call
 * returns, and its int result becomes the exit code.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;

namespace VIDEOPLAYER {
    public class BootLoader {
        private static Assembly LoadAssemblyFromPackage(AppDomain domain, Package package, string file) {
            Uri puri = PackUriHelper.CreatePartUri(new Uri(file, UriKind.Relative));
            if (package.PartExists(puri)) {
                Stream s = package.GetPart(puri).GetStream(FileMode.Open, FileAccess.Read);
                byte[] b = new byte[s.Length];
                int read = 0;
                // Read may return fewer bytes than requested, so this loops until the buffer is
                // full, stopping early if the stream reports no more data.
                while (read < b.Length) {
                    int n = s.Read(b, read, b.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                s.Close();
                return domain.Load(b);
            }
            // Returns null when the package has no part at this path.
            return null;
        }
        private static Assembly LoadAssembly(AppDomain domain, Package package, string file) {
            try {
                return domain.Load(file);
            } catch (FileNotFoundException) {
                return LoadAssemblyFromPackage(domain, package, file);
            }
        }
        
        [STAThread]
        public static int Main(string[] args) {
            AppDomain domain = AppDomain.CurrentDomain;
            // Assemblies loaded from bytes are not found by normal probing, so this matches each
            // requested full name against the assemblies already loaded.
            domain.AssemblyResolve += (sender, e) => {
                foreach (Assembly x in domain.GetAssemblies()) {
                    if (e.Name == x.FullName) {
                        return x;
                    }
                }
                return null;
            };
            Assembly bootloader = Assembly.GetEntryAssembly();
            Stream pkg = bootloader.GetManifestResourceStream("videoplayer.pkg");
            Package package = Package.Open(pkg, FileMode.Open, FileAccess.Read);
            
    
                // Return values are discarded; each load only places the assembly in the domain,
                // where the resolver can find it later.
                LoadAssembly(domain, package, "Microsoft.Dynamic.dll");
            
    
                LoadAssembly(domain, package, "IronRuby.dll");
            
    
                LoadAssembly(domain, package, "Microsoft.Scripting.dll");
            
    
                LoadAssembly(domain, package, "IronRuby.Libraries.dll");
            
    
                LoadAssembly(domain, package, "IronRuby.Libraries.Yaml.dll");
            
    
                LoadAssembly(domain, package, "Microsoft.Scripting.Metadata.dll");
            
            // The entry-point assembly is always read from the package, with no load by name
            // first.
            var packagedProgram = LoadAssemblyFromPackage(domain, package, "VIDEOPLAYER.EntryPoint.dll");
            var main = packagedProgram.GetType("VIDEOPLAYER.EntryPoint").GetMethod("Main");
            // The target Main receives the open package, so it must not outlive the Close call
            // that follows.
            var result = (int)main.Invoke(null, new object[] { package, args });
            package.Close();
            return result;
        }
    }
}
