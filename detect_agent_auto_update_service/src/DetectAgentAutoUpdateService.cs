/*
 * Hosts the update logic as a Windows service: the service control manager's start and stop
 * requests are passed straight to the static AutoUpdate.OnStart and AutoUpdate.OnStop.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace detect_agent_auto_update_service
{
    public class DetectAgentAutoUpdateService : ServiceBase
    {
        private IContainer components = null;

        public DetectAgentAutoUpdateService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            AutoUpdate.OnStart();
        }

        protected override void OnStop()
        {
            AutoUpdate.OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This name has to match the ServiceName that ProjectInstaller registers, because the
        /// installer starts the service by that name.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "DetectAgentAutoUpdateService";
        }
    }
}
