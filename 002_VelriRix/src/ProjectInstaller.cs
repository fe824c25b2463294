/*
 * Registers the program as an automatically started Windows service named VelriRix that runs under
 * its own virtual service account. Before installing, it rewrites the service's command line so
 * every launch carries a "-service" argument.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VelriRix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;
        private IContainer components;

        public ProjectInstaller()
        {
            process = new ServiceProcessInstaller();

            process.Account = ServiceAccount.User;

            // A virtual NT SERVICE account has no password, so the password stays null.
            process.Username = @"NT SERVICE\VelriRix";
            process.Password = null;

            service = new ServiceInstaller();
            service.ServiceName = "VelriRix";
            service.DisplayName = "VelriRix";
            service.Description = "Lets Brirador read the AutoCount account books given to it on this PC, over outbound HTTPS only.";
            service.StartType = ServiceStartMode.Automatic;

            Installers.Add(process);
            Installers.Add(service);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            string parameter = "-service";
            string path = Context.Parameters["assemblypath"];
            // Quoting both parts keeps a path with spaces as a single argument. For example,
            // C:\Program Files\x.exe is stored as "C:\Program Files\x.exe" "-service".
            path = "\"" + path + "\" \"" + parameter + "\"";
            Context.Parameters["assemblypath"] = path;
            base.OnBeforeInstall(savedState);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
