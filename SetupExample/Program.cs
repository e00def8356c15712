using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace SetupExample
{
    /// <summary>
    /// Example host that does the setup's part for an installer class library. Mono's installutil
    /// passes no custom parameters and raises no install events, so this sets Context from the
    /// command line and raises the events around each phase, in the order the setup runs them.
    /// Usage: SetupExample.exe [/u] [/TARGETDIR=dir/] [/CBREADME=1] [/CBRUNZOOM=1] Installer.dll
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyPath = null;
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
                    uninstall = true;
                else if (arg.StartsWith("/") && equals > 0)
                    context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                else
                    assemblyPath = arg;
            }
            if (assemblyPath == null)
            {
                Console.WriteLine("Usage: SetupExample.exe [/u] [/TARGETDIR=dir/] [/CBREADME=1] [/CBRUNZOOM=1] Installer.dll");
                return 1;
            }

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(type))
                {
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    if (uninstall)
                        Uninstall(installer);
                    else
                        Install(installer);
                    Console.WriteLine(type.FullName + (uninstall ? " uninstalled." : " installed."));
                }
            }
            return 0;
        }

        /// <summary>
        /// The install custom action, then the commit custom action.
        /// </summary>
        public static void Install(Installer installer)
        {
            IDictionary state = new Hashtable();
            Raise(installer, "OnBeforeInstall", state);
            installer.Install(state);
            Raise(installer, "OnAfterInstall", state);
            Raise(installer, "OnCommitting", state);
            installer.Commit(state);
            Raise(installer, "OnCommitted", state);
        }

        /// <summary>
        /// The uninstall custom action.
        /// </summary>
        public static void Uninstall(Installer installer)
        {
            IDictionary state = new Hashtable();
            Raise(installer, "OnBeforeUninstall", state);
            installer.Uninstall(state);
            Raise(installer, "OnAfterUninstall", state);
        }

        private static void Raise(Installer installer, string eventMethod, IDictionary state)
        {
            typeof(Installer).GetMethod(eventMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
        }
    }
}
