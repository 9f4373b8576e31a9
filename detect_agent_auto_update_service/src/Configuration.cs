/*
 * Holds process-wide settings read from two optional files in the application base directory:
 * auto_update.cfg sets the log level, and proxy_setting.ini gives the proxy address, user name and
 * password by line position. Load and LoadProxy look for these files and pass them to ReadConfig
 * and ReadProxy, which fill the static properties. CreateWebProxy then turns those properties into
 * a WebProxy, or null. LoadProxy must run before CreateWebProxy for the file to have any effect,
 * and every caller in the process shares the same static values.
 */
using System;
using System.IO;
using System.Net;

namespace detect_agent_auto_update_service
{
    class Configuration
    {
        /// <summary>
        /// Null until LoadProxy or ClearProxy runs, then an empty string when no address was read;
        /// CreateWebProxy treats both the same.
        /// </summary>
        public static string ProxyAddress { get; private set; } = null;
        public static string ProxyUsername { get; private set; } = null;
        public static string ProxyPassword { get; private set; } = null;
        /// <summary>
        /// Never assigned in the shown code, so every WebProxy built here gets false.
        /// </summary>
        public static bool BypassProxyOnLocal { get; private set; } = false;
        /// <summary>
        /// INFO holds only until a config file is read, because ReadConfig resets it to DEBUG
        /// before parsing.
        /// </summary>
        public static LOG_TYPE_ENUM LogType { get; private set; } = LOG_TYPE_ENUM.INFO;

        public static void Load()
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auto_update.cfg");
            if (File.Exists(configPath))
            {
                ReadConfig(configPath);
            }
        }

        public static void ClearProxy()
        {
            ProxyAddress = string.Empty;
            ProxyUsername = string.Empty;
            ProxyPassword = string.Empty;
        }

        public static bool LoadProxy()
        {
            // Clearing first means a missing file, blank lines or a read error never leave values
            // from an earlier load behind.
            ClearProxy();

            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "proxy_setting.ini");
            if (File.Exists(configPath))
            {
                return ReadProxy(configPath);
            }
            return false;
        }

        public static WebProxy CreateWebProxy()
        {
            // Both null and the empty string set by ClearProxy mean no proxy is configured.
            if(string.IsNullOrWhiteSpace(ProxyAddress))
            {
                return null;
            }

            var webProxy = new WebProxy();
            // new Uri throws UriFormatException for text that is not an absolute URI, and that
            // exception reaches the caller.
            webProxy.Address = new Uri(ProxyAddress.Trim()); 
            // File credentials are used only when both user name and password are non-blank;
            // otherwise the process's default credentials are sent.
            if (string.IsNullOrWhiteSpace(ProxyUsername) || string.IsNullOrWhiteSpace(ProxyPassword))
            {
                webProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                webProxy.UseDefaultCredentials = false;
                webProxy.Credentials = new NetworkCredential(ProxyUsername.Trim(), ProxyPassword.Trim());
            }
            webProxy.BypassProxyOnLocal = BypassProxyOnLocal;
            return webProxy;
        }

        public static bool ReadProxy(string proxyPath)
        {
            try
            {
                string[] lines = File.ReadAllLines(proxyPath);
                // An empty file counts as failure, but a file of only blank lines still returns
                // true with every value left empty.
                if (lines.Length == 0)
                {
                    return false;
                }

                // index counts every line, blank ones included, so values are picked by raw
                // position: a blank second line leaves the user name empty while a third line
                // still becomes the password, and lines after the third are ignored.
                int index = 0;
                foreach (var line in lines)
                {
                    string lineTrim = line.Trim();
                    if (lineTrim.Length > 0)
                    {
                        if (index == 0)
                        {
                            ProxyAddress = lineTrim;
                        }
                        else if (index == 1)
                        {
                            ProxyUsername = lineTrim;
                        }
                        else if (index == 2)
                        {
                            ProxyPassword = lineTrim;
                        }
                    }
                    index++;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Error(ex);
                // All three values are cleared so that a half-read proxy never stays in effect.
                ClearProxy();
            }
            return false;
        }

        static void ReadConfig(string configPath)
        {
            string[] lines = File.ReadAllLines(configPath);
            // Starting from DEBUG means a file with no valid LogType line yields DEBUG, and when
            // several lines match, the last valid one wins.
            LogType = LOG_TYPE_ENUM.DEBUG;
            foreach (string line in lines)
            {
                // For example, "LogType:error" gives ERROR, while "LogType:verbose" matches no
                // enum name and keeps the DEBUG passed in.
                LogType = ParseLineEnum(line, "LogType:", LogType);
            }
        }

        static string ParseLineString(string line, string key, string defaultValue = null)
        {
            if (!line.TrimStart().StartsWith(key))
            {
                return defaultValue;
            }
            return line.TrimStart().Substring(key.Length).Trim();
        }

        static bool ParseLineBoolean(string line, string key, bool defaultValue = false)
        {
            if (!line.TrimStart().StartsWith(key))
            {
                return defaultValue;
            }
            // Only "true", in any letter case, gives true; any other text after the key gives
            // false, not the default.
            return line.TrimStart().Substring(key.Length).Trim().ToLower() == "true";
        }

        static LOG_TYPE_ENUM ParseLineEnum(string line, string key, LOG_TYPE_ENUM defaultValue = LOG_TYPE_ENUM.DEBUG)
        {
            if (!line.TrimStart().StartsWith(key))
            {
                return defaultValue;
            }
            // The key match is case-sensitive, but the value is upper-cased before it is compared
            // with each enum name, so "LogType: Error " gives ERROR.
            string strValue = line.TrimStart().Substring(key.Length).Trim().ToUpper();

            foreach (var value in (LOG_TYPE_ENUM[])Enum.GetValues(typeof(LOG_TYPE_ENUM)))
            {
                if (value.ToString() == strValue)
                {
                    return value;
                }
            }

            // An unknown value name returns the supplied default, which ReadConfig passes as the
            // current LogType.
            return defaultValue;
        }
    }
}
