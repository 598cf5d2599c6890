/*
 * Stores session cookies by type, in memory and as "<type>.cookie" JSON files in one folder. The
 * constructor loads every such file in the folder. The Find methods return the "interactive" or
 * "device" entry only if its domain fits the configured server host, and drop a mismatching entry
 * from memory. Set writes through to memory and disk, and Remove drops an entry and can delete its
 * file. generateCookie logs in over JSON-RPC and saves the device cookie through Instance, so
 * Program must assign Instance before "register" runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiskalizujEXE.support
{
    public class CookieStore
    {
        public class CookieInfo
        {
            public bool IsInteractive { get; set; }
            public string Username { get; set; }
            public string OrganizationTitle { get; set; }
            public DateTime? LastRequest { get; set; }
            public System.Net.Cookie Cookie { get; set; }
        }

        public const string SessionCookieName = "obnolix.e3.session";

        public static CookieStore Instance { get; set; }

        /// <summary>
        /// May be null; then nothing is loaded and nothing is written to disk.
        /// </summary>
        private readonly string _dir;

        /// <summary>
        /// Guards the dictionary and the cookie files.
        /// </summary>
        private readonly object _lock = new object();

        private readonly Dictionary<string, CookieInfo> _cookiesByName =
            new Dictionary<string, CookieInfo>(StringComparer.OrdinalIgnoreCase);

        public CookieStore(string dir)
        {
            _dir = dir;
            if (_dir != null && System.IO.Directory.Exists(_dir))
            {
                foreach (string cookieFile in System.IO.Directory.GetFiles(_dir, "*.cookie"))
                {
                    // Retrieve cookie information from the serialization file.
                    JObject jo = JObject.Parse(File.ReadAllText(cookieFile));
                    var name = (string)jo["name"];
                    var value = (string)jo["value"];
                    var path = (string)jo["path"];
                    var domain = (string)jo["domain"];
                    var username = (string)jo["username"];
                    var lastRequest = (DateTime?)jo["last-request"];
                    var title = (string)jo["organization.title"];
                    
                    // The key is the lower-cased file name, so "Device.cookie" is stored as
                    // "device". Only "interactive" marks a cookie as interactive.
                    string type = Path.GetFileNameWithoutExtension(cookieFile).Trim().ToLowerInvariant();
                    bool isInteractive = string.Equals(type, "interactive");
                    var cookieInfo = new CookieInfo
                    {
                        IsInteractive = isInteractive,
                        Username = username ?? "(unknown)",
                        OrganizationTitle = title ?? "(unknown)",
                        LastRequest = lastRequest,
                        Cookie = new System.Net.Cookie(name, value, path, domain)
                    };

                    _cookiesByName.Add(type, cookieInfo);
                }
            }
        }

        /// <summary>
        /// The caller must hold _lock. A leading dot is stripped, so a cookie for ".host.example"
        /// matches the server host "app.host.example". A cookie with no domain, or an unparsable
        /// server URL, is accepted. A mismatch is removed from memory only, and its file stays on
        /// disk.
        /// </summary>
        private CookieInfo ValidateLocked(CookieInfo info, string type) //if "interactive" or "device" type
        {
            string domain = info.Cookie.Domain?.TrimStart('.');
            
            if (!string.IsNullOrEmpty(domain))
            {
                // Concatenates the raw domain and directory settings to build the URI whose host
                // is compared.
                string serverUrl = Program.config.ServerDomain + Program.config.ServerDirectory;
                if (!string.IsNullOrEmpty(serverUrl) && Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri serverUri))
                {
                    string serverHost = serverUri.GetComponents(UriComponents.Host, UriFormat.Unescaped);

                    if (!serverHost.EndsWith(domain, StringComparison.OrdinalIgnoreCase))
                    {
                        _cookiesByName.Remove(type);
                        return null;
                    }
                }
            }

            return info;
        }

        public CookieInfo FindInteractiveSessionCookie()
        {
            lock (_lock)
            {
                if (_cookiesByName.TryGetValue("interactive", out var info))
                    return ValidateLocked(info, "interactive");
            }

            return null;
        }

        public CookieInfo FindDeviceSessionCookie()
        {
            lock (_lock)
            {
                if (_cookiesByName.TryGetValue("device", out var info))
                    return ValidateLocked(info, "device");
            }

            return null;
        }

        public void SetInteractiveSessionCookie(CookieInfo info)
        {
            SetSessionCookie(info);
        }

        public void SetDeviceSessionCookie(CookieInfo info)
        {
            SetSessionCookie(info);
        }

        public void RemoveSessionCookie(CookieInfo info, bool deletePhysically)
        {
            if (info == null)
                return;

            // The file is chosen from IsInteractive, so removal targets the file for that flag.
            string type = info.IsInteractive ? "interactive" : "device";
            string cookieFile = _dir == null ? null : Path.Combine(_dir, type + ".cookie");
                    
            lock (_lock)
            {
                _cookiesByName.Remove(type);
                if (deletePhysically && File.Exists(cookieFile))
                    File.Delete(cookieFile);
            }
        }

        private void SetSessionCookie(CookieInfo info)
        {
            // A null or expired cookie removes the stored entry and its file instead of saving it.
            if (info.Cookie == null || info.Cookie.Expired)
            {
                RemoveSessionCookie(info, true);
                return;
            }

            string type = info.IsInteractive ? "interactive" : "device";
            string cookieFile = _dir == null ? null : Path.Combine(_dir, type + ".cookie");

            lock (_lock)
            {
                _cookiesByName[type] = info;

                if (System.IO.Directory.Exists(_dir))
                {
                    var jo = new JObject
                    {
                        ["name"] = info.Cookie.Name,
                        ["value"] = info.Cookie.Value,
                        ["path"] = info.Cookie.Path,
                        ["domain"] = info.Cookie.Domain
                    };

                    if (!string.IsNullOrEmpty(info.Username))
                        jo["username"] = info.Username;
                    if (!string.IsNullOrEmpty(info.OrganizationTitle))
                        jo["organization.title"] = info.OrganizationTitle;
                    if (info.LastRequest != null)
                        jo["last-request"] = info.LastRequest?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");

                    File.WriteAllText(cookieFile, jo.ToString(Formatting.Indented));
                }
            }
        }

        /// <summary>
        /// Runs a challenge login: the username "EnuId:ServiceName" is identified to get a
        /// challenge, and a proof is computed from the username, a fresh GUID and that challenge.
        /// The login asks for a persistent session and session info. The session cookie is then
        /// taken from the client under SessionCookieName and saved as the device cookie. A failure
        /// is reported, and nothing is stored.
        /// </summary>
        public static void generateCookie()
        {
            Program.JsonRpcClient = new D3.Client.JsonRpcClient(Program.config.ServerJsonRpcUrl);

            try
            {
                string username = $"{Program.config.EnuId}:{Program.config.ServiceName}";
                string challenge = (string)Program.JsonRpcClient.CallSingle("Auth.IdentifyUsername",
                    new Dictionary<string, object>
                    {
                        { "username", username }
                    });
                string response = Guid.NewGuid().ToString();
                var sessionInfo = (JObject)Program.JsonRpcClient.CallSingle("Auth.AuthenticateUsername",
                    new Dictionary<string, object>
                    { 
                        { "challenge", challenge },
                        { "proof", D3.Client.Auth.ComputeProof(username, response, challenge) },
                        { "persist", true },
                        { "returnSessionInfo", true }
                    });
                
                CookieInfo cookieInfo =  new CookieInfo
                {
                    IsInteractive = false,
                    Username = username,
                    OrganizationTitle = (string)sessionInfo["organization.title"],
                    LastRequest = DateTime.UtcNow,
                    Cookie = Program.JsonRpcClient[SessionCookieName]
                };
                Instance.SetDeviceSessionCookie(cookieInfo);
            }
            catch (Exception e)
            {
                MessageService.GenerateErrorResponse("Dl;ERROR;"+e.Message);
            }

        }
    }
}
