/*
 * Builds a device id from lib.GetDeviceId() plus a random suffix kept in uuid.ini beside the
 * executing assembly. On construction it reads the suffix, the stored MAC list and the previous id
 * from that file. It then creates, keeps, rewrites or regenerates the suffix, depending on how the
 * stored MACs overlap the current physical ones. The current MACs come from WMI network adapters:
 * only universally administered addresses on PCI, USB or VMBUS devices, sorted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;

using NanoidDotNet;

using detect_agent_service.libs;


namespace detect_agent.libs
{
    internal class device_identity
    {
        private readonly libs_app lib;
        private readonly string filePath;

        /// <summary>
        /// Recomputed on every read, so it reflects a regenerated Suffix immediately.
        /// </summary>
        public string DeviceId => lib.GetDeviceId() + "_" + Suffix;

        public device_identity(libs_app lib) : this(lib, GetPhysicalMacs()) { }

        public string Suffix { get; private set; } = "";
        public string PrevDeviceId { get; private set; } = "";
        public List<string> Macs { get; private set; } = new List<string>();

        internal device_identity(libs_app lib, List<string> macs)
        {
            this.lib = lib;
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            filePath = exeDir + "\\uuid.ini";
            // Macs must be set before Load, since Load compares against it and Save writes it.
            Macs = macs;
            Load();
        }

        private void Load()
        {
            List<string> fileMacs = null;

            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);

                if (lines.Length > 0)
                {
                    // The first line is the suffix; the remaining lines are matched by prefix, and
                    // a repeated key keeps its last value.
                    Suffix = lines[0].Trim();
                }

                foreach (string line in lines.Skip(1))
                {
                    if (line.StartsWith("macs="))
                    {
                        // Substring(5) drops the five-character "macs=" prefix. A bare "macs="
                        // yields an empty list, not null.
                        fileMacs = line.Substring(5).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }
                    else if (line.StartsWith("prev="))
                    {
                        PrevDeviceId = line.Substring(5).Trim();
                    }
                }
            }

            // A missing file or a blank first line gets a fresh suffix and no prev entry.
            if (Suffix == "")
            {
                Suffix = NewSuffix();
                Save();
                return;
            }

            // With no MACs detected, the suffix is kept and the file is left untouched.
            if (Macs.Count == 0)
            {
                return;
            }

            // The file has a suffix but no macs line, so the current MACs are recorded.
            if (fileMacs == null)
            {
                Save();
                return;
            }

            // No shared MAC means a new suffix. For example, stored A;B against current C
            // regenerates, while stored A;B against current B;C keeps the suffix and rewrites the
            // list. An empty stored list also regenerates.
            if (!fileMacs.Intersect(Macs).Any())
            {
                log.WriteToFileLog("uuid.ini copied from another machine (" + string.Join(";", fileMacs) + "), regenerate");
                Regenerate();
                return;
            }

            // The set comparison ignores order and duplicates.
            if (!new HashSet<string>(fileMacs).SetEquals(Macs))
            {
                Save();
            }
        }

        public void Regenerate()
        {
            // Must be captured before Suffix changes, because DeviceId is derived from it.
            PrevDeviceId = DeviceId;
            Suffix = NewSuffix();
            Save();
            log.WriteToFileLog("device_id changed " + PrevDeviceId + " -> " + DeviceId);
        }

        private void Save()
        {
            // Write errors are only logged, so the in-memory suffix can differ from what is on
            // disk.
            try
            {
                List<string> lines = new List<string> { Suffix };
                if (Macs.Count > 0)
                {
                    lines.Add("macs=" + string.Join(";", Macs));
                }
                if (PrevDeviceId != "")
                {
                    lines.Add("prev=" + PrevDeviceId);
                }
                File.WriteAllLines(filePath, lines);
            }
            catch (Exception ex)
            {
                log.WriteToFileLog(string.Format("uuid.ini write error {0}", ex));
            }
        }

        private static string NewSuffix()
        {
            // Ten characters from a 36-symbol alphabet of digits and lowercase letters.
            return Nanoid.Generate("0123456789abcdefghijklmnopqrstuvwxyz", 10);
        }

        internal static bool IsUniversalMac(string mac)
        {
            // Parses the first two hex digits and requires bit 0x02 clear. For example, "00" gives
            // true and "02" gives false.
            return mac.Length >= 2 && (Convert.ToInt32(mac.Substring(0, 2), 16) & 0x02) == 0;
        }

        private static List<string> GetPhysicalMacs()
        {
            List<string> macs = new List<string>();

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT MACAddress, PNPDeviceID FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL");
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Upper-casing keeps the format consistent for deduplication and for
                    // comparison with stored values.
                    string pnp = (mo["PNPDeviceID"] ?? "").ToString().ToUpper();
                    string mac = (mo["MACAddress"] ?? "").ToString().ToUpper();
                    if (mac == "" || !IsUniversalMac(mac))
                    {
                        continue;
                    }
                    if (pnp.StartsWith("PCI\\") || pnp.StartsWith("USB\\") || pnp.StartsWith("VMBUS\\"))
                    {
                        if (!macs.Contains(mac))
                        {
                            macs.Add(mac);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.WriteToFileLog(string.Format("GetPhysicalMacs error {0}", ex));
            }

            // Ordinal sorting gives a stable order, so an unchanged adapter set writes identical
            // lines.
            macs.Sort(StringComparer.Ordinal);
            return macs;
        }
    }
}
