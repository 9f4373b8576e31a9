/*
 * Reads KEY=VALUE lines from a file and sets each pair as a process environment variable, logging
 * each key.
 */
using System;
using System.IO;

namespace detect_agent_library.libs {
    /// <summary>
    /// Quick utility to read .env variables. 
    /// </summary>
    internal class DotEnv {

        /// <summary>
        /// Loads a .env file into System Environment variables.
        /// </summary>
        public static void Load(string filePath) {
            if (!File.Exists(filePath))
                return;

            foreach (var line in File.ReadAllLines(filePath)) {
                string value = "";
                // Everything from the first '#' on is dropped, so a '#' inside a value also cuts
                // the value there.
                if (line.IndexOf('#') >= 0) {
                    value = line.Remove(line.IndexOf('#')).Trim();
                } else {
                    value = line.Trim();
                }

                var parts = value.Split(
                   new[] { '=', '\x01' });

                // Only lines splitting into exactly two parts are applied; blank lines, bare keys
                // and values holding another '=' are skipped.
                if (parts.Length == 2) {
                    Environment.SetEnvironmentVariable(parts[0], parts[1]);
                    detect_agent_service.libs.log.WriteToFileLog("SetEnvironmen: " + parts[0]);
                }
            }
        }

    }
}
