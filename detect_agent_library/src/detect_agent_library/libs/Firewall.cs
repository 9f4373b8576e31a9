/*
 * Manages two inbound Windows Firewall block rules, each under a fixed name, by running netsh
 * synchronously. The add methods join the filtered addresses into one comma-separated remoteip
 * list. The delete methods remove every rule with that name, so calling delete before add keeps
 * one rule per name instead of piling up duplicates.
 */
using detect_agent_library.model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace detect_agent_library.libs {
    internal class Firewall {
        /// <summary>
        /// Admits only hex digits, dots, colons, slashes and hyphens, which covers IPv4, IPv6, CIDR
        /// and range forms and keeps spaces or other netsh arguments out of the command line.
        /// </summary>
        private static readonly Regex SafeAddress = new Regex(@"^[0-9A-Fa-f.:/\-]+$");

        public void deleteBlockIP() {
            ProcessStartInfo startInfo1 = new ProcessStartInfo();
            Process process1 = new Process();
            // Sysnative reaches the 64-bit System32 netsh when this runs as a 32-bit process on
            // 64-bit Windows.
            startInfo1.FileName = @"C:\Windows\Sysnative\netsh.exe";
            startInfo1.RedirectStandardOutput = true;
            startInfo1.UseShellExecute = false;
            startInfo1.CreateNoWindow = true;
            startInfo1.Verb = "runas";
            // The name matches the rule BlockIP adds, so this removes that rule and any duplicates
            // of it.
            string command = $"advfirewall firewall delete rule name=Block_ip_detect_agent";
            startInfo1.Arguments = command;
            process1.StartInfo = startInfo1;
            process1.Start();
            // Draining output before WaitForExit keeps netsh from blocking on a full output pipe.
            process1.StandardOutput.ReadToEnd();
            process1.WaitForExit();
            process1.Close();
        }

        public void BlockIP(List<string> ips) {
            String sremoteip = "";
            ips.ForEach(ip => {
                if (ip == null || !SafeAddress.IsMatch(ip)) {
                    return;
                }
                if (sremoteip.Length == 0) {
                    sremoteip = sremoteip + ip;
                } else {
                    sremoteip = sremoteip + "," + ip;
                }
            });
            ProcessStartInfo startInfo1 = new ProcessStartInfo();
            Process process1 = new Process();
            startInfo1.FileName = @"C:\Windows\Sysnative\netsh.exe";
            startInfo1.RedirectStandardOutput = true;
            startInfo1.UseShellExecute = false;
            startInfo1.CreateNoWindow = true;
            startInfo1.Verb = "runas";
            // The rule blocks inbound traffic only; outbound traffic to these addresses is
            // unaffected.
            string command = $"advfirewall firewall add rule name=Block_ip_detect_agent dir=in action=block remoteip=" + sremoteip;
            startInfo1.Arguments = command;
            process1.StartInfo = startInfo1;
            process1.Start();
            process1.StandardOutput.ReadToEnd();
            process1.WaitForExit();
            process1.Close();
        }

        /// <summary>
        /// Same as deleteBlockIP but for the Block_ip_all_detect_agent rule, which BlockIPall
        /// creates.
        /// </summary>
        public void deleteBlockIPall() {
            ProcessStartInfo startInfo1 = new ProcessStartInfo();
            Process process1 = new Process();
            startInfo1.FileName = @"C:\Windows\Sysnative\netsh.exe";
            startInfo1.RedirectStandardOutput = true;
            startInfo1.UseShellExecute = false;
            startInfo1.CreateNoWindow = true;
            startInfo1.Verb = "runas";
            string command = $"advfirewall firewall delete rule name=Block_ip_all_detect_agent";
            startInfo1.Arguments = command;
            process1.StartInfo = startInfo1;
            process1.Start();
            process1.StandardOutput.ReadToEnd();
            process1.WaitForExit();
            process1.Close();
        }

        /// <summary>
        /// Identical filtering and joining to BlockIP; only the rule name differs, so the two lists
        /// are kept and cleared independently.
        /// </summary>
        public void BlockIPall(List<string> ips) {
            String sremoteip = "";
            ips.ForEach(ip => {
                if (ip == null || !SafeAddress.IsMatch(ip)) {
                    return;
                }
                if (sremoteip.Length == 0) {
                    sremoteip = sremoteip + ip;
                } else {
                    sremoteip = sremoteip + "," + ip;
                }
            });
            ProcessStartInfo startInfo1 = new ProcessStartInfo();
            Process process1 = new Process();
            startInfo1.FileName = @"C:\Windows\Sysnative\netsh.exe";
            startInfo1.RedirectStandardOutput = true;
            startInfo1.UseShellExecute = false;
            startInfo1.CreateNoWindow = true;
            startInfo1.Verb = "runas";
            string command = $"advfirewall firewall add rule name=Block_ip_all_detect_agent dir=in action=block remoteip=" + sremoteip;
            startInfo1.Arguments = command;
            process1.StartInfo = startInfo1;
            process1.Start();
            process1.StandardOutput.ReadToEnd();
            process1.WaitForExit();
            process1.Close();
        }
    }
}
