/*
 * Hands one DetectAgentService instance to the Windows service control manager, which runs it as a
 * service.
 */
using System.ServiceProcess;

namespace detect_agent_service
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[]
            {
                new DetectAgentService()
            };

            // Blocks until the service has stopped.
            ServiceBase.Run(servicesToRun);
        }
    }
}
