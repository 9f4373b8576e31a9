/*
 * Registers the service with Windows as an automatically started service running under
 * LocalSystem. It starts the service as soon as installation finishes. Before uninstalling, it
 * kills any running detect_agent_interact_desktop processes. The constructor must call
 * InitializeComponent before hooking the events, because the after-install handler reads the
 * service name that InitializeComponent sets.
 */
using detect_agent_service.libs;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace detect_agent_service
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            // Without this handler, the Automatic start type would only take effect at the next
            // boot.
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(ServiceInstaller_AfterInstall);
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(ProjectInstaller_BeforeUninstall);
        }

        private void ProjectInstaller_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            StopInteractedDesktopApp();
        }

        private void StopInteractedDesktopApp()
        {
            try
            {
                // Matches by process name without the extension, returning every local process
                // with that name.
                Process[] processes = Process.GetProcessesByName("detect_agent_interact_desktop");
                foreach (Process process in processes)
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                // The first failing Kill ends the loop, and the exception is only logged, so
                // uninstall goes on.
                log.WriteToFileLog("StopInteractedDesktopApp " + ex.Message);
            }
        }

        private void ServiceInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController(serviceInstaller1.ServiceName))
            {
                sc.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The null username and password are ignored under LocalSystem, which needs no
        /// credentials.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "Detect Agent Service";
            this.serviceInstaller1.DisplayName = "Detect Agent Service";
            this.serviceInstaller1.ServiceName = "DetectAgentService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
