/*
 * Reads appSettings from the application configuration file into one Config object built by Init,
 * which Program stores for every other class to read. Get<T> converts each raw setting. Init then
 * builds the server and JSON-RPC URLs and the cookie paths, checks the domain and the response
 * folder, and maps browser names to executables. Init ends the process with exit code -1 when the
 * server domain is empty, the configuration file is missing, or the response file's folder does
 * not exist. Several properties stay settable so CmdArgs can override them.
 */
using System;
using System.Configuration;


namespace FiskalizujEXE.support
{
    public sealed class Config
    {
        /// <summary>
        /// Detail of report, relevant for caller. Valid values: basic
        /// </summary>
        public string ResponseLogLevel { get; private set; }

        /// <summary>
        /// Path to write response to. Default value is STResponse.txt
        /// </summary>
        public string ResponsePath { get; set; }

        /// <summary>
        /// Whether the response is saved to file. Its value is dependent on cmdArgs
        /// </summary>
        public bool SaveToFile { get; set; }

        public string ServiceName { get; set; }

        /// <summary>
        /// Server domain used in communication
        /// </summary>
        public string ServerDomain { get; private set; }

        public string ServerDirectory { get; private set; }

        /// <summary>
        /// Server url to be used in requests, built from domain and directory.
        /// </summary>
        public string ServerUrl { get; private set; }

        public string ServerJsonRpcUrl { get; private set; }

        public string ServerProxy { get; private set; }


        /// <summary>
        /// Timeout for request. Default 100000.
        /// <remarks>Optional</remarks>
        /// </summary>
        public int RequestTimeout { get; set; }

        public string AuthCookiePath { get; private set; }

        public string AuthCookieName { get; private set; }

        public string DeprecatedAuthCookiePath { get; private set; }

        public string DeprecatedAuthCookieName { get; private set; }

        public string Browser { get; private set; }

        public string ResponseEncoding { get; private set; }

        public string UsernameCfg { get; private set; }

        public string PasswordCfg { get; private set; }

        public bool AutoUpdate { get; private set; }

        public bool AutoUpdateOverride { get; private set; }


        /// <summary>
        /// Console writing has to be set true from cmdArgs
        /// </summary>
        public bool WriteToConsole { get; set; }

        public string AttachmentListPath { get; private set; }
        public string EnuId { get; private set; }
        public string Format { get; set; }
        public string ResponseFormat { get; set; }

        /// <summary>
        /// A missing or empty setting returns the default. Strings are returned untrimmed, and
        /// other types are trimmed first. A bool is true only for "true" or "1" in any case. A
        /// malformed int makes int.Parse throw, and any other unsupported type throws.
        /// </summary>
        private static T Get<T>(string key, T defaultValue = default(T))
        {
            string strVal = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(strVal))
                return defaultValue;

            Type type = typeof(T);
            if (type == typeof(string))
                return (T) (object) strVal;

            strVal = strVal.Trim();
            if (type == typeof(int))
                return (T) (object) int.Parse(strVal);
            if (type == typeof(bool))
                return (T) (object) (string.Equals(strVal, "true", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(strVal, "1", StringComparison.OrdinalIgnoreCase));
            if (type.IsEnum)
                return (T) Enum.Parse(type, strVal, true);

            throw new NotImplementedException(
                $"Conversion from String to {type.Name} is not implemented.");
        }

        public static Config Init()
        {
            // ServerUrl starts as the bare domain, and the directory is appended below.
            // ServerJsonRpcUrl is filled in only after the domain check.
            var config = new Config
            {
                ResponseLogLevel = Get("ResponseLogLevel", "basic"),
                ResponsePath = Get("ResponsePath", "STResponse.txt"),
                ServiceName = Get("ServiceName", ""),
                ServerDomain = Get("ServerDomain", ""),
                ServerDirectory = Get("Directory",""),
                ServerUrl = Get("ServerDomain", ""),
                ServerJsonRpcUrl = "",
                ServerProxy = Get("ServerProxy", ""),
                RequestTimeout = Get("requestTimeout", 100000),
                AuthCookiePath = Get("AuthCookiePath", ""),
                AuthCookieName = Get("AuthCookieName", "obnolix.e3.session"),
                DeprecatedAuthCookiePath = Get("AuthCookiePath", ""),
                DeprecatedAuthCookieName = "obnolix.e2.session",
                Browser = Get("Browser", "chrome"),
                ResponseEncoding = Get("ResponseEncoding", "utf-8"),
                UsernameCfg = Get("UserName", ""),
                PasswordCfg = Get("Password", ""),
                AutoUpdate = Get("AutoUpdate", false),
                AutoUpdateOverride = Get("AutoUpdateOverride", false),
                EnuId = Get("EnuId", (string) null),
                SaveToFile = false,
                WriteToConsole = false
            };


            if (Get("ServiceName", (string) null) != null && Get("ServiceName", (string) null) != "")
                config.ServiceName = Get("ServiceName", (string) null);

            // Format and ResponseFormat are set only here and stay null otherwise. A null
            // ResponseFormat makes CmdArgs answer in the request's own format.
            if (Get("Format", (string) null) != null && Get("Format", (string) null) != "")
                config.Format = Get("Format", (string) null);

            if (Get("ResponseFormat", (string) null) != null && Get("ResponseFormat", (string) null) != "")
                config.ResponseFormat = Get("ResponseFormat", (string) null);


            if (string.IsNullOrEmpty(config.ServerDomain))
            {
                Console.Write("Server domain can not be empty!");
                Environment.Exit(-1);
            }
            else
            {
                if (!string.IsNullOrEmpty(config.ServerUrl) &&
                    !config.ServerUrl.EndsWith("/", StringComparison.Ordinal) &&
                    !Get("Directory", "").StartsWith("/", StringComparison.Ordinal))
                    config.ServerUrl += "/";
                config.ServerUrl += Get("Directory", "");
                if (!string.IsNullOrEmpty(config.ServerUrl) &&
                    !config.ServerUrl.EndsWith("/", StringComparison.Ordinal))
                    config.ServerUrl += "/";

                config.ServerJsonRpcUrl = config.ServerDomain;
                if (!config.ServerDomain.EndsWith("/", StringComparison.Ordinal))
                    config.ServerJsonRpcUrl += "/";
                // Trimming slashes from both ends of the directory avoids double slashes around
                // it.
                config.ServerJsonRpcUrl += Get("Directory", "").Trim('/');

                if (!string.IsNullOrEmpty(config.ServerJsonRpcUrl) &&
                    !config.ServerJsonRpcUrl.EndsWith("/", StringComparison.Ordinal))
                    config.ServerJsonRpcUrl += "/";
                config.ServerJsonRpcUrl += "json.rpc";
            }

            // With no configured path, cookies go to a Cookies folder under the user's application
            // data folder.
            if (string.IsNullOrEmpty(config.AuthCookiePath))
                config.AuthCookiePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cookies\\";
            if (!config.AuthCookiePath.EndsWith("\\"))
                config.AuthCookiePath += "\\";
            // Built from the directory before the current cookie name is appended. After the next
            // step AuthCookiePath is a file path, e.g. "C:\c\obnolix.e3.session".
            config.DeprecatedAuthCookiePath = $"{config.AuthCookiePath}obnolix.e2.session";

            // AuthCookieName has a non-empty default from Get, so the configured or default name
            // is normally what gets appended.
            if (string.IsNullOrEmpty(config.AuthCookieName))
                config.AuthCookiePath += "obnolix.e3.session";
            else
                config.AuthCookiePath += config.AuthCookieName;

            if (!FileManager.CheckIfConfigExists())
            {
                Console.Write("Config file doesn't exist!");
                Environment.Exit(-1);
            }

            if (string.IsNullOrEmpty(config.ResponsePath))
                config.ResponsePath = "FIResponse.txt";
            else
            {
                // Takes the folder by removing the last backslash-separated segment:
                // "C:\out\r.txt" gives "C:\out\". A bare file name gives an empty folder, which
                // passes the check.
                string filePath = config.ResponsePath.Replace(
                    config.ResponsePath.Split('\\')[config.ResponsePath.Split('\\').Length - 1], "");
                if (!string.IsNullOrEmpty(filePath) && !System.IO.Directory.Exists(filePath))
                {
                    Console.WriteLine("Given path to response file doesn't exist!");
                    Environment.Exit(-1);
                }
            }

            // Values other than these four names are kept as given.
            if (string.Equals(config.Browser, "ie", StringComparison.OrdinalIgnoreCase))
                config.Browser = "iexplore.exe";
            else if (string.Equals(config.Browser, "chrome", StringComparison.OrdinalIgnoreCase))
                config.Browser = "chrome.exe";
            else if (string.Equals(config.Browser, "mozilla", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(config.Browser, "firefox", StringComparison.OrdinalIgnoreCase))
                config.Browser = "firefox.exe";
            else if (string.Equals(config.Browser, "opera", StringComparison.OrdinalIgnoreCase))
                config.Browser = "opera.exe";

            return config;
        }
    }
}
