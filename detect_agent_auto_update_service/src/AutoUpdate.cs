/*
 * Runs a periodic self-update loop for the detect-agent Windows service. OnStart loads
 * configuration and starts a timer. Each tick does four things: it restarts the agent service if
 * it is stopped, prunes old logs, alternates the proxy setting, and compares the server's version
 * description with the version the running service reports over the shared UDP pipe. When
 * VersionInfo.AllowUpdate agrees, UpdateNewVersion downloads a zip, stops the service and the
 * desktop app, extracts into a new version folder, restarts the service and prunes old version
 * folders. Most steps log their own failures and end the tick quietly, leaving the next tick to
 * retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.ServiceProcess;
using System.Timers;
using Newtonsoft.Json;

namespace detect_agent_auto_update_service
{
    class AutoUpdate
    {
        /// <summary>
        /// Created in OnStart, and OnStop uses it directly, so OnStart must run first.
        /// </summary>
        static Timer _autoUpdateTimer = null;
        /// <summary>
        /// Set by LoadProxy's return value. The handler flips it so that a tick which loaded a
        /// proxy is followed by one that clears it.
        /// </summary>
        static bool _hasProxy = false;

        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms, so a check runs every five minutes.
        /// </summary>
        const int AUTO_UPDATE_TIME_MILISECONDS = 5 * 60 * 1000;
        const string CHECK_UPDATE_URL = "https://updates.agent-vendor.example:19178/api/app/check-update";
        const int MAX_LOG_DAY = 30;
        /// <summary>
        /// Upper bound for each WaitForStatus call; a timeout there throws, and the caller's catch
        /// logs it.
        /// </summary>
        const int SERVICE_STATUS_TIMEOUT_SECONDS = 30;
        /// <summary>
        /// Shared by the whole process: GetCurrentVersion sends through it, and the UDPPipe
        /// property exposes this same instance.
        /// </summary>
        static readonly libs.udp_pipe _UDPPipe = new libs.udp_pipe();

        public static libs.udp_pipe UDPPipe { get { return _UDPPipe; } }

        /// <summary>
        /// Configuration is loaded first because the log type and proxy come from it. Setting
        /// Interval after enabling restarts the count, so the first check runs one full interval
        /// after start.
        /// </summary>
        public static void OnStart()
        {
            Configuration.Load();
            LogWriter.Instance.LogFileName = "auto_update_service.txt";
            LogWriter.Instance.LogType = Configuration.LogType;
            LogWriter.Instance.Debug($"Start auto update service");

            _autoUpdateTimer = new Timer();
            _autoUpdateTimer.Elapsed += new ElapsedEventHandler(_autoUpdateTimer_Elapsed);
            _autoUpdateTimer.Enabled = true;
            _autoUpdateTimer.Interval = AUTO_UPDATE_TIME_MILISECONDS;
            _autoUpdateTimer.Start();
        }

        public static void OnStop()
        {
            _autoUpdateTimer.Stop();
        }

        /// <summary>
        /// Returns null on a non-OK result, a missing body or any exception, including malformed
        /// JSON. Callers therefore need only a null check.
        /// </summary>
        static VersionInfo GetNewVersion()
        {
            try
            {
                LogWriter.Instance.Debug($"Get new version: {CHECK_UPDATE_URL}, proxy: {Configuration.ProxyAddress}");
                FQResult result = HttpController.SendGetRequest(CHECK_UPDATE_URL);

                if (result.Result != RESULT_ENUM.RS_OK || result.Data == null)
                {
                    return null;
                }

                string responseJson = result.Data.ToString();
                LogWriter.Instance.Debug(responseJson);
                return JsonConvert.DeserializeObject<VersionInfo>(responseJson);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Null means the pipe query threw, and the tick then ends without updating.
        /// </summary>
        static string GetCurrentVersion()
        {
            try
            {
                string currentVersion = _UDPPipe.sendToService(NamedPipeMessageID.GET_CURRENT_VERSION);
                LogWriter.Instance.Debug($"GetCurrentVersion: {currentVersion}");
                return currentVersion;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// The service is woken before its version is requested, and the proxy is set before
        /// GetNewVersion sends its request. Any null result ends the tick.
        /// </summary>
        static void _autoUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            WakeupService();

            LogWriter.Instance.DeleteOldLogFile(MAX_LOG_DAY);

            // Example: tick 1 loads a proxy and gets true, tick 2 clears it, tick 3 loads again.
            // If LoadProxy returns false, the flag stays false and the next tick tries loading
            // again.
            if(_hasProxy)
            {
                Configuration.ClearProxy();
                _hasProxy = false;
            }
            else
            {
                _hasProxy = Configuration.LoadProxy();
            }

            VersionInfo newVersion = GetNewVersion();
            if(newVersion == null)
            {
                return;
            }

            string currentVersion = GetCurrentVersion();
            if (currentVersion == null)
            {
                return;
            }

            if(!newVersion.AllowUpdate(currentVersion))
            {
                return;
            }

            //update new version
            newVersion.UpdateNewVersion();
        }

        /// <summary>
        /// Starts the agent service only if it is installed and not Running, then waits up to 30
        /// seconds. Any failure, including a wait timeout, is logged, and the tick continues.
        /// </summary>
        static void WakeupService()
        {
            try
            {
                // check service is installed
                ServiceController serviceCtrl = FindService();
                if (serviceCtrl == null)
                {
                    LogWriter.Instance.Error($"Service {Constants.DetectAgentServiceName} not installed yet");
                    return;
                }

                // check service is already running
                if (serviceCtrl.Status == ServiceControllerStatus.Running)
                {
                    return;
                }

                // start service
                LogWriter.Instance.Info($"Wake-up service {Constants.DetectAgentServiceName}");
                serviceCtrl.Start();
                serviceCtrl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, SERVICE_STATUS_TIMEOUT_SECONDS));
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Matches ServiceName with case-sensitive equality. Returns null when no service matches
        /// or when listing services throws.
        /// </summary>
        public static ServiceController FindService()
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName == Constants.DetectAgentServiceName)
                    {
                        return service;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Filled by JsonConvert from the check-update response. Of these fields, version, url and
        /// mandatory decide whether to update and name the extract folder.
        /// </summary>
        class VersionInfo
        {
            public string version { get; set; }
            public string url { get; set; }
            public Mandatory mandatory { get; set; }
            public string command { get; set; }
            public string status { get; set; }

            /// <summary>
            /// Kiểm tra có cho phép upgrade service hay k
            /// </summary>
            /// <param name="currentVersion"></param>
            /// <returns></returns>
            public bool AllowUpdate(string currentVersion)
            {
                //version giống nhau thì k thực hiện upgrade service
                if (currentVersion == version)
                {
                    // This is plain string equality, so "1.2" and "1.2.0" count as different
                    // versions.
                    return false;
                }

                //không bắt buộc update => k cho phép upgrade service
                if (!mandatory.value)
                {
                    return false;
                }

                //url !null => thực hiện upgrade service
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Downloads before stopping anything, so a failed download leaves the running service
            /// untouched. Once the service is stopped, it is restarted whether extraction succeeded
            /// or not. If StopService or StartService throws (for example, the service is missing),
            /// the remaining steps are skipped and the exception message is logged.
            /// </summary>
            internal void UpdateNewVersion()
            {
                try
                {
                    LogWriter.Instance.Info($"Start update to new version {version}");

                    //tải file zip phiên bản mới
                    string newVersionZipPath = DownloadNewVersion();
                    if (newVersionZipPath == null || !File.Exists(newVersionZipPath))
                    {
                        return;
                    }

                    //stop service trước khi update version mới
                    if (!StopService())
                    {
                        return;
                    }

                    //stop interract desktop app extract nhiều version
                    StopInteracDesktopApp();

                    //extract file zip
                    if (ExtractNewVersion(newVersionZipPath))
                    {
                        LogWriter.Instance.Info($"Update to version {version} successful");
                    }
                    else
                    {
                        LogWriter.Instance.Error($"Update to version {version} fail");
                    }

                    //khởi động service
                    if (!StartService())
                    {
                        LogWriter.Instance.Error($"Start service fail");
                    }

                    //xóa thư mục version cũ
                    if (!RemoveOldVersionDir())
                    {
                        LogWriter.Instance.Error($"Remove old version dir fail");
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Error($"Update to version {version} fail: {ex.Message}");
                }
            }

            /// <summary>
            /// Any state other than Running counts as already stopped. Otherwise it stops the
            /// service and waits for Stopped, and a timeout throws to UpdateNewVersion.
            /// </summary>
            bool StopService()
            {
                ServiceController serviceCtrl = FindService();
                if (serviceCtrl == null)
                {
                    throw new Exception($"Service {Constants.DetectAgentServiceName} not found");
                }

                if (serviceCtrl.Status != ServiceControllerStatus.Running)
                {
                    return true;
                }

                LogWriter.Instance.Debug($"Stop service for update new version");
                serviceCtrl.Stop();
                serviceCtrl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, SERVICE_STATUS_TIMEOUT_SECONDS));
                return true;
            }

            /// <summary>
            /// A missing service throws. A service that is already Running is left alone; otherwise
            /// it is started, waiting up to 30 seconds.
            /// </summary>
            bool StartService()
            {
                ServiceController serviceCtrl = FindService();
                if (serviceCtrl == null)
                {
                    throw new Exception($"Service {Constants.DetectAgentServiceName} not found");
                }

                if (serviceCtrl.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                LogWriter.Instance.Debug($"Start service after update new version");
                serviceCtrl.Start();
                serviceCtrl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, SERVICE_STATUS_TIMEOUT_SECONDS));
                return true;
            }

            /// <summary>
            /// Kills every process with the desktop app's name. If one Kill throws, the loop ends
            /// and the remaining processes keep running.
            /// </summary>
            bool StopInteracDesktopApp()
            {
                try
                {
                    Process[] processes = Process.GetProcessesByName(Constants.DetectAgentInteractDesktopAppName);
                    foreach (Process process in processes)
                    {
                        process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Error(ex);
                }

                return false;
            }

            /// <summary>
            /// Extracts into the new folder from GetExtractToDir, then copies its files into a
            /// GUID-named folder under the base directory. The GUID folder is removed in finally on
            /// every path. An exception from ExtractToDirectory is not caught here and reaches
            /// UpdateNewVersion.
            /// </summary>
            bool ExtractNewVersion(string zipFilePath)
            {
                string extractToDir = GetExtractToDir();

                ZipFile.ExtractToDirectory(zipFilePath, extractToDir);

                //thư mục copy file cũ để cho qtrinh rollback trong trường hợp có lỗi
                string oldVersionDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid().ToString());

                if (!Directory.Exists(oldVersionDir))
                {
                    Directory.CreateDirectory(oldVersionDir);
                }

                try
                {
                    Utils.CopyFiles(extractToDir, oldVersionDir);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Error(ex);
                    RollbackOldVersion(oldVersionDir);
                    return false;
                }
                finally
                {
                    Utils.RemoveDir(oldVersionDir);
                }

                return true;
            }

            /// <summary>
            /// Example: version "2.1.0" gives "version_2_1_0". If that exists, it tries
            /// "1_version_2_1_0", then "2_version_2_1_0", and so on. The folder is created before
            /// returning, so the next run for the same version picks the next number.
            /// </summary>
            string GetExtractToDir()
            {
                int nextID = 1;
                string extractToDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"version_{version.Replace(".", "_")}");
                while (true)
                {
                    if (!Directory.Exists(extractToDir))
                    {
                        Directory.CreateDirectory(extractToDir);
                        return extractToDir;
                    }
                    else
                    {
                        extractToDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{nextID++}_version_{version.Replace(".", "_")}");
                    }
                }
            }

            /// <summary>
            /// Errors here are only logged; ExtractNewVersion still returns false.
            /// </summary>
            void RollbackOldVersion(string oldVersionDir)
            {
                try
                {
                    LogWriter.Instance.Info("Roolback to old version!");
                    Utils.CopyFiles(oldVersionDir, null);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Error(ex);
                }
            }

            bool RemoveOldVersionDir()
            {
                /*
                 * xóa thư mục version cũ theo điều kiện:
                 * - version cũ thêm vào khi update mới
                 * - version cũ thỏa mãn là all vừa tìm được # là most older dir
                 */

                try
                {
                    string[] dirs = Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory);

                    // Matches both naming forms that GetExtractToDir produces.
                    List<string> versionDir = new List<string>();
                    foreach (string dir in dirs)
                    {
                        if (System.IO.Path.GetFileName(dir).StartsWith("version_") || System.IO.Path.GetFileName(dir).Contains("_version_"))
                        {
                            versionDir.Add(dir);
                        }
                    }

                    //thư mục version
                    if (versionDir.Count <= 5)
                    {
                        // With five or fewer version folders nothing is deleted; otherwise at most
                        // one folder is deleted per call.
                        return true;
                    }

                    string oldestDir = null;
                    // Starting from today's midnight means only folders last written before today
                    // qualify. Example: six folders, one written yesterday and the rest today,
                    // deletes that one. If all six were written today, oldestDir stays null and
                    // nothing is removed.
                    DateTime oldestLastWriteTime = DateTime.Now.Date;

                    foreach (string dir in versionDir)
                    {
                        DateTime lastWriteTime = Directory.GetLastWriteTime(dir);
                        if(lastWriteTime < oldestLastWriteTime)
                        {
                            oldestLastWriteTime = lastWriteTime;
                            oldestDir = dir;
                        }
                    }

                    if(oldestDir != null)
                    {
                        Directory.Delete(oldestDir, true);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Error(ex);
                }

                return false;
            }

            /// <summary>
            /// Always downloads to new_version.zip in the base directory and deletes any earlier
            /// copy first, so a stale file cannot pass UpdateNewVersion's File.Exists check.
            /// Returns null if anything throws.
            /// </summary>
            string DownloadNewVersion()
            {
                try
                {
                    string zipFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"new_version.zip");

                    if (File.Exists(zipFilePath))
                    {
                        File.Delete(zipFilePath);
                    }

                    using (WebClient client = new WebClient())
                    {
                        var webProxy = Configuration.CreateWebProxy();
                        if (webProxy != null)
                        {
                            client.Proxy = webProxy;
                        }
                        client.DownloadFile(url, zipFilePath);
                    }

                    return zipFilePath;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Error(ex);
                }

                return null;
            }
        }

        /// <summary>
        /// These initializers apply when the JSON object omits a field. With value defaulting to
        /// true, updates are allowed unless the server sends false.
        /// </summary>
        class Mandatory
        {
            public bool value { get; set; } = true;
            public int mode { get; set; } = 1;
        }
    }
}
