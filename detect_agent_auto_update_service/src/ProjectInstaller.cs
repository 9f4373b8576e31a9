/*
 * Registers the service with Windows at install time. InitializeComponent sets it to run as
 * LocalSystem with automatic start under the name DetectAgentAutoUpdateService, and InitializeAll
 * wires up the install events. After installation the service is started at once, and after
 * uninstallation a message is sent through AutoUpdate.UDPPipe.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace detect_agent_auto_update_service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            InitializeAll();
        }

        private void InitializeAll()
        {
            this.InitializeProcessInstaller();
            this.InitializeServiceInstaller();
            this.AssignEventHandler();
        }

        private void InitializeProcessInstaller()
        {
        }

        private void InitializeServiceInstaller()
        {
        }

        private void AssignEventHandler()
        {
            this.AfterInstall += this.ProjectInstaller_AfterInstall;
            this.AfterUninstall += this.ProjectInstaller_AfterUninstall;
        }

        private void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                // Any failure while sending is ignored, so an error here does not surface from the
                // uninstall.
                AutoUpdate.UDPPipe.sendToService(NamedPipeMessageID.UNINSTALL_AUTO_UPDATE_SERVICE);
            }
            catch{}
        }

        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Without this Start call the service, although set to Automatic, would not run until
            // the next boot or a manual start.
            using (var sc = new ServiceController(this.serviceInstaller1.ServiceName))
            {
                sc.Start();
            }
        }

        /* 사용 중인 모든 리소스를 정리합니다. */
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 구성 요소 디자이너에서 생성한 코드

        /// <summary>
        /// 디자이너 지원에 필요한 메서드입니다.
        /// 이 메서드의 내용을 코드 편집기로 수정하지 마세요.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Detect Agent Auto Update Service";
            this.serviceInstaller1.DisplayName = "Detect Agent Auto Update Service";
            this.serviceInstaller1.ServiceName = "DetectAgentAutoUpdateService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }

        #endregion
    }
}
