using System.ComponentModel;
using System.Timers;
using detect_agent_library;

namespace detect_agent_service
{
    public class DetectAgentService : System.ServiceProcess.ServiceBase
    {
        Library library;
        private System.ComponentModel.IContainer components;

        public DetectAgentService()
        {
            InitializeComponent();
            libs.log.WriteToFileLog("Service Start");
        }

        protected override void OnStart(string[] args)
        {
            libs.log.WriteToFileLog("Service OnStart");
            // The library starts one second later from a timer, so OnStart returns to the service
            // control manager without waiting on it.
            Timer _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Elapsed += (s, e) =>
            {
                // Stopped first because the timer repeats by default; this limits the start to one
                // run.
                _timer.Stop();
                library = new detect_agent_library.Library();
                libs.log.WriteToFileLog("Library OnStart");
                library.OnStart();
            };
            _timer.Start();
        }

        protected override void OnStop()
        {
            libs.log.WriteToFileLog("Service OnStop");
            // Null when the stop comes before the timer fired.
            if (library != null)
            {
                library.OnStop();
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "DetectAgentService";
        }
    }
}
