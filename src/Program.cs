/*
 * Runs a hardware-inspection tool as a maximized window whose whole interface is a local web page,
 * served by an HTTP listener in the same process on the loopback address. The page calls JSON
 * endpoints that gather machine data through WMI queries, console tools and a direct NVMe log
 * read. Other endpoints read and write the session, configuration and customer-record files in the
 * data folder beside the executable. Main sets every path before LaunchUI starts the listener, and
 * the window navigates there only after the port is known. Each request runs on its own pool task,
 * so handlers can overlap and share only the static paths, the serializer and the listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalmeTix
{
    /// <summary>
    /// Holds all state in static fields and is never instantiated; its members run either on the UI
    /// thread or on pool tasks started by the listener.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// One serializer is shared by every request task; MaxJsonLength is raised to int.MaxValue
        /// so large report HTML and long record lists are not rejected by the default size limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Assigned once in Main before the listener starts; handlers use them without checks, so
        /// they must be set before any request can arrive.
        /// </summary>
        static string BaseDir, BinDir, UiDir, ReportsDir, CrmFile, SessionFile, ConfigFile;
        /// <summary>
        /// Held by the record POST while it reads, prepends to and rewrites CrmFile.
        /// </summary>
        static readonly object CrmLock = new object();
        /// <summary>
        /// The running listener; the accept loop polls IsListening on it and the form's close
        /// handler stops it, which makes the blocked GetContext throw and ends the loop.
        /// </summary>
        static HttpListener Listener;
        /// <summary>
        /// Starts at the first port tried and is overwritten with the port StartInProcessServer
        /// actually bound, which the window then navigates to.
        /// </summary>
        static int ActivePort = 47500;

        // ---------------- NVMe S.M.A.R.T. doğrudan (P/Invoke) ----------------
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string lpPathName);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        /// <summary>
        /// ReadNvmeSmartDirect passes the same array as input and output, so the reply overwrites
        /// the query it was built from.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize,
            byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);
        /// <summary>
        /// Called from ReadNvmeSmartDirect's finally block, so the handle is released even when
        /// parsing the reply throws.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Fills in NVMe health values when the storage counters lack them; it returns only the
        /// keys it could read (temp, wear, hours, errors), and an empty dictionary when the drive
        /// cannot be opened or the query fails, so callers test each key with ContainsKey.
        /// </summary>
        static Dictionary<string, int> ReadNvmeSmartDirect(int diskIndex)
        {
            var info = new Dictionary<string, int>();
            // The index comes from the disk's DeviceId, so index 0 opens \\.\PhysicalDrive0; zero
            // access rights are requested because the handle only carries the query below.
            IntPtr h = CreateFile("\\\\.\\PhysicalDrive" + diskIndex, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // An invalid handle comes back as -1; returning before the try means the finally block
            // never passes it to CloseHandle.
            if (h == new IntPtr(-1)) return info;
            try
            {
                // 560 bytes is the 48-byte area before the data plus the 512 data bytes asked for
                // at offset 28, so the whole reply fits in the same array.
                int sz = 560;
                byte[] buf = new byte[sz];
                // Bytes 0 to 23 are fixed query fields read by offset; each value must stay at its
                // position, and the data offset 40 at byte 24 is why the reply data begins at byte
                // 48 below.
                BitConverter.GetBytes(50).CopyTo(buf, 0);
                BitConverter.GetBytes(0).CopyTo(buf, 4);
                BitConverter.GetBytes(3).CopyTo(buf, 8);
                BitConverter.GetBytes(2).CopyTo(buf, 12);
                BitConverter.GetBytes(2).CopyTo(buf, 16);
                BitConverter.GetBytes(0).CopyTo(buf, 20);
                BitConverter.GetBytes(40).CopyTo(buf, 24); // ProtocolDataOffset
                BitConverter.GetBytes(512).CopyTo(buf, 28); // ProtocolDataLength
                int ret;
                // The call must succeed and return at least 228 bytes, which covers every field
                // read below; the last one ends at byte 48 + 168 = 216.
                if (DeviceIoControl(h, 0x002D1400, buf, sz, buf, sz, out ret, IntPtr.Zero) && ret >= 228)
                {
                    int pd = 48;
                    // The two-byte temperature is in kelvin and only 201 to 449 is kept, so 310
                    // becomes 37 while a zero or garbage reading leaves the key out.
                    int rawTemp = BitConverter.ToUInt16(buf, pd + 1); // NVMe Temperature (Kelvin)
                    if (rawTemp > 200 && rawTemp < 450) info["temp"] = rawTemp - 273;
                    // A single byte is copied as is, so the value ranges from 0 to 255 and can
                    // exceed 100.
                    info["wear"] = buf[pd + 5]; // Percentage Used (%)
                    // Read as a signed 64-bit value; anything negative or at least 2,000,000 is
                    // dropped so the int cast cannot overflow.
                    long hours = BitConverter.ToInt64(buf, pd + 128); // Power On Hours
                    if (hours >= 0 && hours < 2000000) info["hours"] = (int)hours;
                    long errs = BitConverter.ToInt64(buf, pd + 160); // Media and Data Integrity Errors
                    // Clamped into 0 to int.MaxValue so a large count still fits, e.g.
                    // 5,000,000,000 becomes 2,147,483,647.
                    info["errors"] = (int)Math.Min(int.MaxValue, Math.Max(0, errs));
                }
            }
            catch { }
            finally { CloseHandle(h); }
            // Keys set before an exception survive it, because the catch swallows the error and
            // the partly filled dictionary is still returned.
            return info;
        }

        /// <summary>
        /// Sets the path fields, creates the folders and an empty record list, points native and
        /// managed DLL loading at bin, then shows the window; any startup exception ends in a
        /// message box rather than an unhandled crash.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                // Every data path hangs off one subfolder of the executable's directory, so
                // records, reports and config move together with the executable.
                BaseDir = Path.Combine(exeDir, "ZalmeTix");
                BinDir = Path.Combine(BaseDir, "bin");
                UiDir = Path.Combine(BaseDir, "ui");
                ReportsDir = Path.Combine(BaseDir, "Reports");
                CrmFile = Path.Combine(BaseDir, "CRM", "records.json");
                SessionFile = Path.Combine(BaseDir, "CRM", "active_session.json");
                ConfigFile = Path.Combine(BaseDir, "config.json");

                Directory.CreateDirectory(ReportsDir);
                Directory.CreateDirectory(Path.Combine(BaseDir, "CRM"));
                // Seeding an empty JSON array lets the record endpoints deserialize the file on
                // first run without a missing-file case.
                if (!File.Exists(CrmFile)) File.WriteAllText(CrmFile, "[]", Encoding.UTF8);

                // Runs before LaunchUI so native libraries loaded by name later are also searched
                // for in bin.
                SetDllDirectory(BinDir);

                // Fires only when the runtime cannot find an assembly; the simple name plus .dll
                // is looked up in bin, and returning null lets the normal load failure go ahead.
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs args)
                {
                    string name = new AssemblyName(args.Name).Name + ".dll";
                    string path = Path.Combine(BinDir, name);
                    return File.Exists(path) ? Assembly.LoadFrom(path) : null;
                };

                // LaunchUI is kept uninlined so the WebView2 types it uses are resolved only when
                // it runs, after the resolver above is registered.
                LaunchUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Başlatma hatası:\n\n" + ex.ToString(), "Zalmerel Teşhis Tespit",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- Arayüz (WebView2 form) ----------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LaunchUI()
        {
            // Both calls must come before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The listener is bound first so ActivePort is final before the Load handler
            // navigates.
            ActivePort = StartInProcessServer(ActivePort);

            // Returns at once because the work runs on a pool task, so creating the window does
            // not wait for netsh.
            AutoConnectWifiOnStartup();

            Form form = new Form();
            form.Text = "Zalmerel Teşhis Tespit Yazılımı";
            form.WindowState = FormWindowState.Maximized;
            form.BackColor = System.Drawing.Color.FromArgb(11, 15, 23);
            form.MinimumSize = new System.Drawing.Size(1024, 700);
            string iconPath = Path.Combine(BinDir, "zalmerel.ico");
            // The icon is optional; without the file the form keeps its default icon.
            if (File.Exists(iconPath)) form.Icon = new System.Drawing.Icon(iconPath);

            var webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            webView.Dock = DockStyle.Fill;
            form.Controls.Add(webView);

            // WebView2 is created in Load, once the form has a window handle, and awaited on the
            // UI thread; a failure shows a message box but leaves the empty window open.
            form.Load += async delegate
            {
                try
                {
                    // Browser profile data goes to a fixed folder under the temp path, so every
                    // launch reuses the same folder.
                    string userDataFolder = Path.Combine(Path.GetTempPath(), "ZalmerelWebView2");
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    await webView.EnsureCoreWebView2Async(env);
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    // Only microphone and camera requests are granted without a prompt; every
                    // other permission kind keeps its default state.
                    webView.CoreWebView2.PermissionRequested += delegate (object ps, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs pe)
                    {
                        if (pe.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone ||
                            pe.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Camera)
                            pe.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
                    };
                    webView.CoreWebView2.Navigate("http://127.0.0.1:" + ActivePort + "/");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("WebView2 hatası:\n\n" + ex.ToString(), "Zalmerel Teşhis Tespit",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // Stopping the listener makes the pending GetContext throw, which breaks the accept
            // loop; shutdown errors are ignored.
            form.FormClosed += delegate
            {
                try { if (Listener != null && Listener.IsListening) Listener.Stop(); }
                catch { }
            };

            // Blocks until the form closes, after which Main returns.
            Application.Run(form);
        }

        /// <summary>
        /// Tries 15 consecutive ports from startPort, e.g. 47500 to 47514, and returns the first
        /// one Start succeeds on; if every attempt throws it throws, and Main shows the message.
        /// </summary>
        static int StartInProcessServer(int startPort)
        {
            for (int p = startPort; p < startPort + 15; p++)
            {
                try
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
                    listener.Start();
                    // Set only after Start succeeded, so a failed attempt never replaces it and
                    // the loop and close handler see the same instance.
                    Listener = listener;

                    // The accept loop runs on its own pool task and hands each context to a
                    // further task, so a slow request does not hold up the next accept.
                    Task.Run(delegate
                    {
                        while (Listener != null && Listener.IsListening)
                        {
                            try
                            {
                                HttpListenerContext ctx = Listener.GetContext();
                                // ctx is a new local on each pass, so each task captures its own
                                // context.
                                Task.Run(delegate { HandleRequest(ctx); });
                            }
                            catch { break; }
                        }
                    });
                    return p;
                }
                catch { }
            }
            // Reached only when every port in the range failed to start.
            throw new Exception("47500-47514 arası tüm portlar meşgul.");
        }

        /// <summary>
        /// Answers one request: after the Origin check it dispatches on exact path and method to
        /// the API branches, and any other path is served as a file from the ui folder. Branches
        /// write their body and the finally block closes the response; an exception becomes a 500
        /// with the message as JSON.
        /// </summary>
        static void HandleRequest(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            string path = req.Url.AbsolutePath;
            // Added before anything is written, since headers cannot change once the body starts.
            res.Headers.Add("Cache-Control", "no-store");
            try
            {
                string origin = req.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin) &&
                    !string.Equals(origin, req.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                { res.StatusCode = 403; return; }

                // Preflight requests get an empty 200.
                if (req.HttpMethod == "OPTIONS") { res.StatusCode = 200; res.Close(); return; }

                // Paths match exactly and the query string is ignored, since AbsolutePath excludes
                // it. The session and config branches store and return the body text verbatim
                // without parsing it, so a later GET returns whatever was posted; a missing file
                // reads as null or {}.
                if (path == "/api/sysinfo" && req.HttpMethod == "GET")
                    WriteJson(res, Json.Serialize(GetWindowsSysInfo()));
                else if (path == "/api/live" && req.HttpMethod == "GET")
                    WriteJson(res, Json.Serialize(GetLiveTelemetry()));
                else if (path == "/api/session" && req.HttpMethod == "GET")
                    WriteJson(res, File.Exists(SessionFile) ? File.ReadAllText(SessionFile, Encoding.UTF8) : "null");
                else if (path == "/api/session" && req.HttpMethod == "POST")
                { File.WriteAllText(SessionFile, ReadBody(req), Encoding.UTF8); WriteJson(res, "{\"ok\":true}"); }
                else if (path == "/api/session" && req.HttpMethod == "DELETE")
                { if (File.Exists(SessionFile)) File.Delete(SessionFile); WriteJson(res, "{\"ok\":true}"); }
                else if (path == "/api/config" && req.HttpMethod == "GET")
                    WriteJson(res, File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile, Encoding.UTF8) : "{}");
                else if (path == "/api/config" && req.HttpMethod == "POST")
                { File.WriteAllText(ConfigFile, ReadBody(req), Encoding.UTF8); WriteJson(res, "{\"ok\":true}"); }
                else if (path == "/api/wifi/connect" && req.HttpMethod == "POST")
                {
                    // A body of JSON null becomes an empty dictionary so the key checks below
                    // still work.
                    var body = Json.Deserialize<Dictionary<string, object>>(ReadBody(req)) ?? new Dictionary<string, object>();
                    Dictionary<string, object> cfg = LoadConfig();
                    Dictionary<string, object> cfgWifi = (cfg.ContainsKey("wifi") ? cfg["wifi"] as Dictionary<string, object> : null);
                    // Each value is taken from the request when present and non-null, else from
                    // the wifi section of config, else empty; an empty SSID makes
                    // ConnectWifiHotspot return a failure result.
                    string ssid = body.ContainsKey("ssid") && body["ssid"] != null ? body["ssid"].ToString()
                                : (cfgWifi != null && cfgWifi.ContainsKey("ssid") ? cfgWifi["ssid"].ToString() : "");
                    string pass = body.ContainsKey("password") && body["password"] != null ? body["password"].ToString()
                                : (cfgWifi != null && cfgWifi.ContainsKey("password") ? cfgWifi["password"].ToString() : "");
                    WriteJson(res, Json.Serialize(ConnectWifiHotspot(ssid, pass)));
                }
                else if (path == "/api/crm/records" && req.HttpMethod == "GET")
                    WriteJson(res, File.Exists(CrmFile) ? File.ReadAllText(CrmFile, Encoding.UTF8) : "[]");
                else if (path == "/api/crm/records" && req.HttpMethod == "POST")
                {
                    // The raw text is kept so the webhook receives exactly what was posted, while
                    // the parsed copy goes into the file.
                    string body = ReadBody(req);
                    object rec = Json.DeserializeObject(body);
                    // The new record is put first, so the file stays newest-first; the whole list
                    // is read, prepended and rewritten on every post, under CrmLock so that posts
                    // handled at the same time do not overwrite each other's record.
                    lock (CrmLock)
                    {
                        var existing = Json.Deserialize<ArrayList>(File.ReadAllText(CrmFile, Encoding.UTF8)) ?? new ArrayList();
                        var all = new ArrayList { rec };
                        all.AddRange(existing);
                        File.WriteAllText(CrmFile, Json.Serialize(all), Encoding.UTF8);
                    }

                    // The record is already on disk before forwarding, so a webhook failure only
                    // leaves webhookSent false and never fails the request.
                    bool webhookSent = false;
                    Dictionary<string, object> cfg = LoadConfig();
                    Dictionary<string, object> crmCfg = (cfg.ContainsKey("crm") ? cfg["crm"] as Dictionary<string, object> : null);
                    // A missing, null or blank webhookUrl skips forwarding.
                    string webhookUrl = (crmCfg != null && crmCfg.ContainsKey("webhookUrl") ? (crmCfg["webhookUrl"] ?? "").ToString() : "");
                    if (!string.IsNullOrWhiteSpace(webhookUrl))
                    {
                        try
                        {
                            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                            {
                                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                                wc.UploadString(webhookUrl, "POST", body);
                                webhookSent = true;
                            }
                        }
                        catch { }
                    }
                    WriteJson(res, Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "webhookSent", webhookSent } }));
                }
                else if (path == "/api/report/save" && req.HttpMethod == "POST")
                {
                    // fileName, html, sendEmail and subject come from the posted object; missing
                    // keys fall back to defaults.
                    var body = Json.Deserialize<Dictionary<string, object>>(ReadBody(req));
                    string fileName = body.ContainsKey("fileName") ? (body["fileName"] ?? "").ToString() : "";
                    // Every character outside letters, digits, dot, underscore and hyphen becomes
                    // an underscore, e.g. "rapor 1/a.html" becomes "rapor_1_a.html".
                    string safe = Regex.Replace(fileName, "[^a-zA-Z0-9._-]", "_");
                    // The replace leaves no whitespace, so this only fires for an empty or missing
                    // name, which gets a timestamped default.
                    if (string.IsNullOrWhiteSpace(safe)) safe = "rapor_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html";
                    string full = Path.Combine(ReportsDir, safe);
                    string htmlBody = body.ContainsKey("html") ? (body["html"] ?? "").ToString() : "";
                    // A report with the same name is overwritten.
                    File.WriteAllText(full, htmlBody, Encoding.UTF8);

                    // Convert.ToBoolean accepts a JSON true or false as well as the strings "true"
                    // and "false".
                    bool sendEmail = body.ContainsKey("sendEmail") && Convert.ToBoolean(body["sendEmail"]);
                    string subject = body.ContainsKey("subject") ? (body["subject"] ?? "Zalmerel Rapor").ToString() : "Zalmerel Rapor";
                    // The mail outcome is returned inside the response instead of failing it, so
                    // the report still reports ok when mailing fails.
                    Dictionary<string, object> emailResult = sendEmail ? SendReportEmail(subject, htmlBody)
                        : new Dictionary<string, object> { { "sent", false }, { "message", "İstenmedi" } };

                    // Saving a report ends the active session by deleting its file, so the next
                    // session GET returns null.
                    if (File.Exists(SessionFile)) File.Delete(SessionFile);
                    WriteJson(res, Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "path", full }, { "email", emailResult } }));
                }
                else
                {
                    // "/" maps to index.html and URL slashes become backslashes under ui, e.g.
                    // /css/app.css becomes ui\css\app.css; a full path that falls outside ui, as a
                    // rooted part like C:\ makes it, is not served.
                    string webFile = path == "/" ? "index.html" : path.TrimStart('/').Replace('/', '\\');
                    string filePath = Path.GetFullPath(Path.Combine(UiDir, webFile));
                    if (filePath.StartsWith(UiDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(filePath))
                    {
                        // The content type follows the extension; unlisted extensions are sent as
                        // octet-stream.
                        res.ContentType = GetMimeType(Path.GetExtension(filePath));
                        byte[] bytes = File.ReadAllBytes(filePath);
                        res.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        res.StatusCode = 404;
                        byte[] nf = Encoding.UTF8.GetBytes("Not Found");
                        res.OutputStream.Write(nf, 0, nf.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in a branch, including malformed JSON, lands here and returns its
                // message as a JSON object with status 500.
                res.StatusCode = 500;
                WriteJson(res, Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }));
            }
            finally { try { res.Close(); } catch { } }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 whatever charset the request declares; disposing the
        /// reader also closes the request stream, so it is read once per request.
        /// </summary>
        static string ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Sets the JSON content type and writes the UTF-8 bytes without closing the response,
        /// which HandleRequest's finally block does.
        /// </summary>
        static void WriteJson(HttpListenerResponse res, string json)
        {
            res.ContentType = "application/json; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The extension is compared in lower case, so ".PNG" matches; ".jpeg" and other unlisted
        /// types fall to octet-stream.
        /// </summary>
        static string GetMimeType(string ext)
        {
            switch (ext.ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Reads config fresh on every call, so a posted config takes effect on the next Wi-Fi,
        /// webhook or mail action; a missing, empty or malformed file yields an empty dictionary.
        /// </summary>
        static Dictionary<string, object> LoadConfig()
        {
            if (!File.Exists(ConfigFile)) return new Dictionary<string, object>();
            try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ConfigFile, Encoding.UTF8)) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Only when wifi.autoConnect converts to true and an SSID is present does it call
        /// ConnectWifiHotspot; the result and any error are discarded.
        /// </summary>
        static void AutoConnectWifiOnStartup()
        {
            Task.Run(delegate
            {
                try
                {
                    var cfg = LoadConfig();
                    var wifi = cfg.ContainsKey("wifi") ? cfg["wifi"] as Dictionary<string, object> : null;
                    if (wifi != null && wifi.ContainsKey("autoConnect") && Convert.ToBoolean(wifi["autoConnect"]))
                    {
                        string ssid = wifi.ContainsKey("ssid") ? (wifi["ssid"] ?? "").ToString() : "";
                        string pass = wifi.ContainsKey("password") ? (wifi["password"] ?? "").ToString() : "";
                        if (!string.IsNullOrWhiteSpace(ssid)) ConnectWifiHotspot(ssid, pass);
                    }
                }
                catch { }
            });
        }

        // ---------------- Bilgi toplama (Windows WMI) ----------------
        static List<ManagementObject> WmiQuery(string scopePath, string query)
        {
            // Objects collected before a failure are still returned, and a missing namespace or
            // class gives an empty list rather than an exception, so callers probe vendor classes
            // by checking Count.
            var result = new List<ManagementObject>();
            try
            {
                using (var s = new ManagementObjectSearcher(scopePath, query))
                {
                    foreach (ManagementObject obj in s.Get()) result.Add(obj);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Null values and missing or unreadable properties both become an empty string; other
        /// values are trimmed.
        /// </summary>
        static string WmiStr(ManagementObject obj, string prop)
        {
            try { object o = obj[prop]; return o == null ? "" : o.ToString().Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Null, a missing property or a value Convert cannot turn into a long all become 0, so 0
        /// can mean absent.
        /// </summary>
        static long WmiLong(ManagementObject obj, string prop)
        {
            try { object o = obj[prop]; return o == null ? 0 : Convert.ToInt64(o); }
            catch { return 0; }
        }

        /// <summary>
        /// Runs a console tool with no window and returns its standard output, or an empty string
        /// if it cannot be started.
        /// </summary>
        static string RunCmd(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    // ReadToEnd already waits until the tool closes its output, so the 4000 ms
                    // limit only bounds the wait after that.
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(4000);
                    return outp;
                }
            }
            catch { return ""; }
        }

        // BIOS şifre durumu (Lenovo/HP/Dell WMI)
        static Dictionary<string, object> GetBiosPasswordStatus()
        {
            // Probes three vendor WMI classes in turn and returns from the first matching
            // instance; clean is true or false from that instance, and null when nothing matched
            // or an error occurred.
            try
            {
                // Only the first instance is looked at; PasswordState 0 gives clean true and any
                // positive value reports a password.
                foreach (ManagementObject o in WmiQuery("root\\wmi", "SELECT PasswordState FROM Lenovo_BiosPasswordSettings"))
                {
                    long ps = WmiLong(o, "PasswordState");
                    return new Dictionary<string, object> { { "clean", ps == 0 }, { "status", ps > 0 ? "BIOS Şifresi VAR! (Lenovo WMI)" : "BIOS Şifresi Yok (Lenovo WMI)" } };
                }
                // Settings are scanned until one whose name contains "Setup Password", ignoring
                // case; IsSet of 1 or a Value of "Set" counts as set.
                foreach (ManagementObject o in WmiQuery("root\\hp\\instrumentedBIOS", "SELECT Name, IsSet, Value FROM HP_BIOSSetting"))
                {
                    string name = WmiStr(o, "Name");
                    if (name.IndexOf("Setup Password", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        bool set = WmiLong(o, "IsSet") == 1 || WmiStr(o, "Value") == "Set";
                        return new Dictionary<string, object> { { "clean", !set }, { "status", set ? "BIOS Şifresi VAR! (HP WMI)" : "BIOS Şifresi Yok (HP WMI)" } };
                    }
                }
                // The first attribute whose name contains "Admin" or "System" decides the result.
                foreach (ManagementObject o in WmiQuery("root\\dcim\\sysman", "SELECT AttributeName, IsSet FROM DCIM_BIOSPassword"))
                {
                    string name = WmiStr(o, "AttributeName");
                    if (name.IndexOf("Admin", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("System", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        bool set = WmiLong(o, "IsSet") == 1;
                        return new Dictionary<string, object> { { "clean", !set }, { "status", set ? "BIOS Şifresi VAR! (Dell WMI)" : "BIOS Şifresi Yok (Dell WMI)" } };
                    }
                }
                // No class yielded a match, so the state is reported as unknown with clean null.
                return new Dictionary<string, object> { { "clean", null }, { "status", "Otomatik Okunamıyor (Anakart WMI Kapalı — BIOS'u Kontrol Edin)" } };
            }
            catch { return new Dictionary<string, object> { { "clean", null }, { "status", "İşlem Hatası" } }; }
        }

        // Wi-Fi SSID bilgisi
        static Dictionary<string, object> GetNetworkSummary()
        {
            // Takes the first line that starts with SSID; the pattern needs SSID straight after
            // the leading whitespace, so BSSID lines do not match.
            string netshOut = RunCmd("netsh.exe", "wlan show interfaces");
            string ssid = "";
            Match m = Regex.Match(netshOut, @"^\s*SSID\s*:\s*([^\r\n]+)", RegexOptions.Multiline);
            if (m.Success) ssid = m.Groups[1].Value.Trim();

            string netName = "";
            // Falls back to the first interface that is up and is neither loopback nor tunnel,
            // which can be a wired adapter.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                    ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                { netName = ni.Name; break; }
            }
            // Connected is true when either source found something, so a wired link alone also
            // reports true; the text prefers the SSID, e.g. "Wi-Fi: Shop", else the adapter name
            // after "Ağ: ".
            bool connected = !string.IsNullOrWhiteSpace(ssid) || !string.IsNullOrWhiteSpace(netName);
            string displayName = !string.IsNullOrWhiteSpace(ssid) ? ("Wi-Fi: " + ssid) : (!string.IsNullOrWhiteSpace(netName) ? ("Ağ: " + netName) : "");
            return new Dictionary<string, object> { { "wifiConnected", connected }, { "ssid", displayName } };
        }

        /// <summary>
        /// Builds the inventory returned by the sysinfo endpoint from WMI classes, storage
        /// reliability counters, the direct NVMe read, battery classes, dsregcmd output and the
        /// BIOS and network helpers; missing data appears as empty strings, zeros, nulls or empty
        /// lists rather than errors.
        /// </summary>
        static Dictionary<string, object> GetWindowsSysInfo()
        {
            var csList = WmiQuery("root\\cimv2", "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
            var biosList = WmiQuery("root\\cimv2", "SELECT SerialNumber, SMBIOSBIOSVersion FROM Win32_BIOS");
            var spList = WmiQuery("root\\cimv2", "SELECT UUID FROM Win32_ComputerSystemProduct");
            var osList = WmiQuery("root\\cimv2", "SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
            var cpuList = WmiQuery("root\\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");

            // Only the first instance of each of these classes is used; null is kept so the result
            // below can fall back to empty values.
            var cs = csList.Count > 0 ? csList[0] : null;
            var bios = biosList.Count > 0 ? biosList[0] : null;
            var sp = spList.Count > 0 ? spList[0] : null;
            var os = osList.Count > 0 ? osList[0] : null;
            var cpu = cpuList.Count > 0 ? cpuList[0] : null;

            // RAM
            var ramList = new List<object>();
            // One entry per memory module; capacity bytes are divided by 2^30, e.g. 8589934592
            // becomes 8.0 GB.
            foreach (ManagementObject o in WmiQuery("root\\cimv2", "SELECT Capacity, ConfiguredClockSpeed, Manufacturer, DeviceLocator FROM Win32_PhysicalMemory"))
                ramList.Add(new Dictionary<string, object> { { "capacityGb", Math.Round(WmiLong(o, "Capacity") / 1073741824.0, 1) }, { "speedMhz", WmiLong(o, "ConfiguredClockSpeed") }, { "manufacturer", WmiStr(o, "Manufacturer") }, { "slot", WmiStr(o, "DeviceLocator") } });

            // GPU
            var gpuList = new List<object>();
            // AdapterRAM bytes are divided by 2^20, e.g. 2147483648 becomes 2048 MB; adapters
            // without the value report 0.
            foreach (ManagementObject o in WmiQuery("root\\cimv2", "SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController"))
                gpuList.Add(new Dictionary<string, object> { { "name", WmiStr(o, "Name") }, { "vramMb", Math.Round(WmiLong(o, "AdapterRAM") / 1048576.0, 0) }, { "driverVersion", WmiStr(o, "DriverVersion") } });

            // Depolama + NVMe SMART
            var storageList = new List<object>();
            // Each physical disk from the storage namespace yields one entry, with reliability
            // values from its linked counter object and a direct read for any that stay null.
            foreach (ManagementObject disk in WmiQuery("root\\Microsoft\\Windows\\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
            {
                long bus = WmiLong(disk, "BusType");
                // Disks with BusType 7 are skipped and never listed.
                if (bus == 7) continue;

                ManagementObject rel = null;
                try
                {
                    // The ASSOCIATORS OF query starts from this disk's relative path, so it
                    // returns only the counter linked to this disk.
                    string q = "ASSOCIATORS OF {" + disk.Path.RelativePath + "} WHERE ResultClass=MSFT_StorageReliabilityCounter";
                    var relList = WmiQuery("root\\Microsoft\\Windows\\Storage", q);
                    if (relList.Count > 0) rel = relList[0];
                }
                catch { }

                // wear, hours and temp stay null when unknown so the page can tell missing from
                // zero; errors has no such state and defaults to 0.
                object wear = rel != null && rel["Wear"] != null ? (object)Convert.ToInt32(rel["Wear"]) : null;
                object hours = rel != null && rel["PowerOnHours"] != null ? (object)Convert.ToInt32(rel["PowerOnHours"]) : null;
                object temp = rel != null && rel["Temperature"] != null ? (object)Convert.ToInt32(rel["Temperature"]) : null;
                int errors = rel != null && rel["ReadErrorsTotal"] != null ? Convert.ToInt32(rel["ReadErrorsTotal"]) : 0;

                int diskIndex = -1;
                if (!int.TryParse(WmiStr(disk, "DeviceId"), out diskIndex)) diskIndex = -1;
                // The direct read is attempted only when at least one of wear, hours or temp is
                // still null.
                if (diskIndex >= 0 && (wear == null || hours == null || temp == null))
                {
                    var direct = ReadNvmeSmartDirect(diskIndex);
                    if (wear == null && direct.ContainsKey("wear")) wear = direct["wear"];
                    if (hours == null && direct.ContainsKey("hours")) hours = direct["hours"];
                    if (temp == null && direct.ContainsKey("temp")) temp = direct["temp"];
                    // A zero error count from the counter is replaced by the drive's media-error
                    // count whenever the direct read returned one.
                    if (errors == 0 && direct.ContainsKey("errors")) errors = direct["errors"];
                }

                long health = WmiLong(disk, "HealthStatus");
                // Any value other than 0 or 1 shows as Unhealthy; a missing value reads as 0 and
                // so shows Healthy.
                string healthText = health == 0 ? "Healthy" : (health == 1 ? "Warning" : "Unhealthy");
                // Only 17 and 11 get names; other bus codes show as their number, e.g. 8 shows as
                // "8".
                string busText = bus == 17 ? "NVMe" : (bus == 11 ? "SATA" : bus.ToString());
                long mt = WmiLong(disk, "MediaType");
                // MediaType 4 shows as SSD and 3 as HDD; any other value shows as Disk.
                string media = mt == 4 ? "SSD" : (mt == 3 ? "HDD" : "Disk");

                storageList.Add(new Dictionary<string, object>
                {
                    { "model", WmiStr(disk, "FriendlyName") },
                    { "sizeGb", Math.Round(WmiLong(disk, "Size") / 1073741824.0, 1) },
                    { "mediaType", media },
                    { "busType", busText },
                    { "healthStatus", healthText },
                    { "wearPercent", wear },
                    { "powerOnHours", hours },
                    { "temperatureC", temp },
                    { "readErrors", errors }
                });
            }

            // Batarya (laptop/tablet değilse present=false)
            var batStatics = WmiQuery("root\\cimv2", "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
            // Only the first instance of each battery class is used, so a second battery is not
            // reflected.
            var batDesign = WmiQuery("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData");
            var batFull = WmiQuery("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity");
            var batCycle = WmiQuery("root\\wmi", "SELECT CycleCount FROM BatteryCycleCount");
            var batAdapter = WmiQuery("root\\wmi", "SELECT PowerOnline, Charging FROM BatteryStatus");

            var batteryObj = new Dictionary<string, object> { { "present", false } };
            // A battery counts as present if either the cimv2 class or the design-capacity class
            // returns an instance.
            if (batStatics.Count > 0 || batDesign.Count > 0)
            {
                long designCap = batDesign.Count > 0 ? WmiLong(batDesign[0], "DesignedCapacity") : 0;
                long fullCap = batFull.Count > 0 ? WmiLong(batFull[0], "FullChargedCapacity") : 0;
                // Health is full-charge over design capacity, e.g. 42000 / 50000 * 100 = 84.0; it
                // stays null when either value is 0 or absent, avoiding a division by zero.
                object health = designCap > 0 && fullCap > 0 ? (object)Math.Round((double)fullCap / designCap * 100.0, 1) : null;
                batteryObj = new Dictionary<string, object>
                {
                    { "present", true },
                    { "designCapacityMwh", designCap },
                    { "fullChargeCapacityMwh", fullCap },
                    { "healthPercent", health },
                    { "cycleCount", batCycle.Count > 0 ? WmiLong(batCycle[0], "CycleCount") : (object)null },
                    { "chargePercent", batStatics.Count > 0 ? WmiLong(batStatics[0], "EstimatedChargeRemaining") : (object)null },
                    { "acOnline", batAdapter.Count > 0 && Convert.ToBoolean(batAdapter[0]["PowerOnline"]) }
                };
            }

            // MDM / Intune kontrolü
            string dsreg = RunCmd("dsregcmd.exe", "/status");
            // "AzureAdJoined : YES", "DomainJoined : YES" or an MdmUrl starting with http marks
            // the machine as managed; empty output, as when the tool cannot run, counts as not
            // managed.
            bool isMdmManaged = Regex.IsMatch(dsreg, @"AzureAdJoined\s*:\s*YES|DomainJoined\s*:\s*YES|MdmUrl\s*:\s*http");

            var biosPassInfo = GetBiosPasswordStatus();
            var netInfo = GetNetworkSummary();
            // Present when any PnP entity has the Bluetooth class.
            bool bluetoothPresent = WmiQuery("root\\cimv2", "SELECT Name FROM Win32_PnPEntity WHERE PNPClass='Bluetooth'").Count > 0;

            // The keys and nesting here form the JSON the interface receives, so renaming one
            // changes what it reads.
            return new Dictionary<string, object>
            {
                { "os", "Windows" },
                { "isAdmin", true },
                { "manufacturer", cs != null ? WmiStr(cs, "Manufacturer") : "" },
                { "model", cs != null ? WmiStr(cs, "Model") : "" },
                { "serialNumber", bios != null ? WmiStr(bios, "SerialNumber") : "" },
                { "biosVersion", bios != null ? WmiStr(bios, "SMBIOSBIOSVersion") : "" },
                { "uuid", sp != null ? WmiStr(sp, "UUID") : "" },
                { "osName", os != null ? WmiStr(os, "Caption") : "" },
                { "osBuild", os != null ? WmiStr(os, "BuildNumber") : "" },
                { "security", new Dictionary<string, object> {
                    { "mdmClean", !isMdmManaged },
                    { "mdmStatus", isMdmManaged ? "KURUMSAL / MDM TESPİT EDİLDİ" : "Temiz (MDM / Autopilot Yok)" },
                    { "secureBoot", null },
                    { "biosPasswordClean", biosPassInfo["clean"] },
                    { "biosPasswordStatus", biosPassInfo["status"] }
                } },
                { "cpu", new Dictionary<string, object> { { "name", cpu != null ? WmiStr(cpu, "Name") : "" }, { "cores", cpu != null ? WmiLong(cpu, "NumberOfCores") : 0 }, { "threads", cpu != null ? WmiLong(cpu, "NumberOfLogicalProcessors") : 0 }, { "maxClockMhz", cpu != null ? WmiLong(cpu, "MaxClockSpeed") : 0 } } },
                { "ram", new Dictionary<string, object> { { "totalGb", cs != null ? Math.Round(WmiLong(cs, "TotalPhysicalMemory") / 1073741824.0, 1) : 0.0 }, { "modules", ramList } } },
                { "gpus", gpuList },
                { "storage", storageList },
                { "battery", batteryObj },
                { "network", new Dictionary<string, object> { { "wifiConnected", netInfo["wifiConnected"] }, { "ssid", netInfo["ssid"] }, { "bluetoothPresent", bluetoothPresent } } }
            };
        }

        /// <summary>
        /// Builds the small object polled from the live endpoint: CPU load, system and GPU
        /// temperature and load, AC and battery state, USB device names and network status, with
        /// null where no source gave a value.
        /// </summary>
        static Dictionary<string, object> GetLiveTelemetry()
        {
            // CPU yükü
            double cpuTotal = 0; int cpuCount = 0;
            foreach (ManagementObject p in WmiQuery("root\\cimv2", "SELECT LoadPercentage FROM Win32_Processor")) { cpuTotal += WmiLong(p, "LoadPercentage"); cpuCount++; }
            // Load is averaged over processor instances, e.g. 30 and 50 give 40; no instances
            // gives 0.
            int cpuLoad = cpuCount > 0 ? (int)Math.Round(cpuTotal / cpuCount) : 0;

            // Sıcaklık
            object temp = null;
            foreach (ManagementObject t in WmiQuery("root\\cimv2", "SELECT HighPrecisionTemperature, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
            {
                long high = WmiLong(t, "HighPrecisionTemperature"), kelvin = WmiLong(t, "Temperature");
                // HighPrecisionTemperature is in tenths of kelvin, e.g. 3132 is 313.2 K or about
                // 40 °C; failing that, Temperature in whole kelvin is used. The thresholds skip
                // zero or absent readings.
                if (high > 2000) { temp = Math.Round(high / 10.0 - 273.15, 1); break; }
                if (kelvin > 200) { temp = Math.Round(kelvin - 273.15, 1); break; }
            }
            // The ACPI zone class is tried only if the counter class gave nothing; it also reports
            // tenths of kelvin and only readings above 2000 are kept.
            if (temp == null)
                foreach (ManagementObject z in WmiQuery("root\\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                { long ct = WmiLong(z, "CurrentTemperature"); if (ct > 2000) { temp = Math.Round(ct / 10.0 - 273.15, 1); break; } }

            // GPU
            object gpuTemp = null, gpuLoad = null;
            // The GPU tool is looked for in two fixed paths; if neither exists, GPU temperature
            // stays null and load comes from the engine counters.
            string nv = File.Exists(@"C:\Windows\System32\nvidia-smi.exe") ? @"C:\Windows\System32\nvidia-smi.exe" : (File.Exists(@"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe") ? @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe" : "");
            if (!string.IsNullOrEmpty(nv))
            {
                string outp = RunCmd(nv, "--query-gpu=temperature.gpu,utilization.gpu --format=csv,noheader,nounits");
                // The tool prints temperature and utilization as plain numbers; the first two
                // integers joined by a comma are taken, e.g. "54, 12" gives 54 °C and 12 %.
                Match m = Regex.Match(outp, @"(\d+)\s*,\s*(\d+)");
                if (m.Success) { gpuTemp = int.Parse(m.Groups[1].Value); gpuLoad = int.Parse(m.Groups[2].Value); }
            }
            if (gpuLoad == null)
            {
                long total = 0;
                // Utilization of every engine instance is summed and capped at 100, e.g. 60 and 70
                // give 100; with no counters the load is 0, not null.
                foreach (ManagementObject g in WmiQuery("root\\cimv2", "SELECT UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine")) total += WmiLong(g, "UtilizationPercentage");
                gpuLoad = Math.Min(100, (int)total);
            }

            // AC/Batarya
            var adapter = WmiQuery("root\\wmi", "SELECT PowerOnline FROM BatteryStatus");
            var batStat = WmiQuery("root\\cimv2", "SELECT EstimatedChargeRemaining FROM Win32_Battery");
            // Only the first BatteryStatus instance decides AC; machines with no instance report
            // false.
            bool ac = adapter.Count > 0 && Convert.ToBoolean(adapter[0]["PowerOnline"]);
            object batPct = batStat.Count > 0 ? (object)WmiLong(batStat[0], "EstimatedChargeRemaining") : null;

            // USB — benzersiz isimler (aynı aygıtın birden fazla PnP alt nesnesi var diye)
            var usbList = new List<string>();
            // The list keeps first-seen order and entries with no name are skipped.
            var usbSeen = new HashSet<string>();
            foreach (ManagementObject u in WmiQuery("root\\cimv2", "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'"))
            {
                string n = WmiStr(u, "Name");
                if (!string.IsNullOrEmpty(n) && usbSeen.Add(n)) usbList.Add(n);
            }

            // Runs netsh on every poll, so each live request also waits for that tool.
            var netInfo = GetNetworkSummary();

            return new Dictionary<string, object>
            {
                { "cpuLoadPercent", cpuLoad },
                { "temperatureC", temp },
                { "gpuTempC", gpuTemp },
                { "gpuLoadPercent", gpuLoad },
                { "acOnline", ac },
                { "batteryPercent", batPct },
                { "usbDevices", usbList },
                { "wifiSsid", netInfo["ssid"] },
                { "wifiConnected", netInfo["wifiConnected"] }
            };
        }

        // ---------------- Wi-Fi ve Mail ----------------
        static Dictionary<string, object> ConnectWifiHotspot(string ssid, string password)
        {
            // Writes a WPA2-PSK profile with AES for the SSID, adds it with netsh and asks netsh
            // to connect; ok is true whenever the SSID is non-empty, so success must be read from
            // the netsh text in message.
            if (string.IsNullOrWhiteSpace(ssid)) return new Dictionary<string, object> { { "ok", false }, { "message", "Wi-Fi SSID boş." } };
            // Both values are XML-escaped so characters such as & or < keep the profile valid,
            // e.g. A&B becomes A&amp;B.
            string ssidEsc = System.Security.SecurityElement.Escape(ssid);
            string passEsc = System.Security.SecurityElement.Escape(password ?? "");
            string profileXml = string.Format(
"<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{0}</name><SSIDConfig><SSID><name>{0}</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>auto</connectionMode><MSM><security><authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption><sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{1}</keyMaterial></sharedKey></security></MSM></WLANProfile>", ssidEsc, passEsc);
            // netsh reads the profile from a file by name; the file is deleted after both commands
            // have run.
            string tmpFile = Path.Combine(Path.GetTempPath(), "zalmerel_wifi.xml");
            File.WriteAllText(tmpFile, profileXml, Encoding.UTF8);
            string addOut = RunCmd("netsh.exe", "wlan add profile filename=\"" + tmpFile + "\"");
            // Double quotes are removed from the name so it stays one quoted argument; it matches
            // the profile because the XML uses the SSID as the profile name.
            string connOut = RunCmd("netsh.exe", "wlan connect name=\"" + ssid.Replace("\"", "") + "\"");
            try { File.Delete(tmpFile); } catch { }
            // Both outputs are joined with a space and trimmed into one message.
            return new Dictionary<string, object> { { "ok", true }, { "message", (addOut + " " + connOut).Trim() } };
        }

        /// <summary>
        /// Sends the report as an HTML mail using the email section of config; a disabled or
        /// incomplete section, or any send error, returns sent false with a message instead of
        /// throwing, so the report save still succeeds.
        /// </summary>
        static Dictionary<string, object> SendReportEmail(string subject, string htmlBody)
        {
            try
            {
                Dictionary<string, object> cfg = LoadConfig();
                var emailCfg = cfg.ContainsKey("email") ? cfg["email"] as Dictionary<string, object> : null;
                // The enabled key must exist and convert to true; a missing key throws, and the
                // catch returns it as a mail error.
                if (emailCfg == null || !Convert.ToBoolean(emailCfg["enabled"]))
                    return new Dictionary<string, object> { { "sent", false }, { "message", "E-posta ayarı kapalı" } };

                // The username is both the sender address and the SMTP login.
                string username = (emailCfg["username"] ?? "").ToString();
                string toEmail = (emailCfg["toEmail"] ?? "").ToString();
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(toEmail))
                    return new Dictionary<string, object> { { "sent", false }, { "message", "E-posta bilgileri eksik" } };

                using (var msg = new MailMessage(username, toEmail, subject, htmlBody)
                {
                    IsBodyHtml = true,
                    BodyEncoding = Encoding.UTF8,
                    SubjectEncoding = Encoding.UTF8
                })
                using (var smtp = new SmtpClient((emailCfg["smtpHost"] ?? "smtp.gmail.com").ToString(), Convert.ToInt32(emailCfg["smtpPort"])))
                {
                    // SSL is always enabled; the config has no setting for it.
                    smtp.EnableSsl = true;
                    smtp.Credentials = new NetworkCredential(username, (emailCfg["password"] ?? "").ToString());
                    smtp.Send(msg);
                }
                // The message names the recipient address so the interface can show where the
                // report went.
                return new Dictionary<string, object> { { "sent", true }, { "message", "E-posta gönderildi (" + toEmail + ")" } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { { "sent", false }, { "message", "Mail hatası: " + ex.Message } };
            }
        }
    }
}
