/*
 * Stops and then deletes two Windows services in turn, each through a hidden cmd.exe running the
 * SC command with the runas verb, and prints a progress line before and after each step. Main
 * calls StopService before UninstallService for each service name. Any exception ends the
 * sequence, prints its message and waits two seconds before Main returns.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Uninstall
{
    public class Program
    {
        //服务名称
        public const string DetectAgentServiceName = "DetectAgentService";
        public const string DetectAgentAutoUpdateServiceName = "DetectAgentAutoUpdateService";

        //卸载服务
        private static void UninstallService(string serviceName)
        {
            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.FileName = "cmd.exe";
            psi.Arguments = "/C SC DELETE " + serviceName;
            psi.Verb = "runas";
            p.StartInfo = psi;
            // Start returns without waiting for SC to finish, and the exit code is never read, so
            // a failing SC command raises no exception here.
            p.Start();
        }

        //停止服务
        private static void StopService(string serviceName)
        {
            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.FileName = "cmd.exe";
            psi.Arguments = "/C SC STOP " + serviceName;
            psi.Verb = "runas";
            p.StartInfo = psi;
            p.Start();
        }

        static void Main(string[] args)
        {
            try
            {
                //卸载windows服务
                Console.WriteLine("Stop Detect Agent Service...");
                // The success lines below print once the process has started, not once SC reports
                // a result.
                StopService(DetectAgentServiceName);
                Console.WriteLine("Stop Detect Agent Service Successfull!");
                Console.WriteLine("Uninstall Detect Agent Service...");
                UninstallService(DetectAgentServiceName);
                Console.WriteLine("Uninstall Detect Agent Service Successfull...");

                Console.WriteLine("Stop Detect Agent Auto Update Service...");
                StopService(DetectAgentAutoUpdateServiceName);
                Console.WriteLine("Stop Detect Agent Auto Update Service Successfull!");
                Console.WriteLine("Uninstall Detect Agent Auto Update Service...");
                UninstallService(DetectAgentAutoUpdateServiceName);
                Console.WriteLine("Uninstall Detect Agent Auto Update Service Successfull...");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The pause keeps the error message on screen for two seconds before the program
                // ends.
                System.Threading.Thread.Sleep(2000);
            }
        }
    }
}
