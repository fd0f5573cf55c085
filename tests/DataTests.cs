/*
 * Exercises the program's storage endpoints over HTTP: session and config text, CRM records with
 * an optional webhook, and saved reports with optional mail. Each test starts its own App, so
 * files written by one test are never seen by another. The webhook and SMTP tests also run their
 * own receiver and compare what it captured with what was posted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace ZalmeTix.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Gets a free loopback port by binding to port 0, then releases it so the webhook listener
        /// can take the number.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // The session text is kept verbatim until it is deleted.
        [Fact]
        public void SessionIsStoredReturnedAndDeleted()
        {
            using (var app = new App())
            {
                string session = "{ \"customer\": \"Ayşe Yılmaz\", \"device\": \"Latitude 5420\" }";
                app.Post("/api/session", session);
                // The GET returns the stored text exactly, spacing included, rather than a
                // reserialized object.
                Assert.Equal(session, app.Send("GET", "/api/session").Body);
                Assert.Equal(200, app.Send("DELETE", "/api/session").Status);
                // After deletion the session answers with the JSON literal null, not with an error
                // status.
                Assert.Equal("null", app.Send("GET", "/api/session").Body);
            }
        }

        // The config text is kept verbatim; without a file it is {}.
        [Fact]
        public void ConfigIsStoredVerbatim()
        {
            using (var app = new App())
            {
                // A fresh copy has no config.json, so the answer is an empty object.
                Assert.Equal("{}", app.Send("GET", "/api/config").Body);
                string config = "{\"wifi\": {\"ssid\": \"Dükkan\"}, \"crm\": {}}";
                app.Post("/api/config", config);
                Assert.Equal(config, app.Send("GET", "/api/config").Body);
            }
        }

        // Records are kept newest first, also when posted at once; the raw body goes to the webhook when one listens.
        [Fact]
        public async Task RecordsAreListedNewestFirstAndForwardedToTheWebhook()
        {
            int hookPort = FreePort();
            var hook = new HttpListener();
            hook.Prefixes.Add("http://127.0.0.1:" + hookPort + "/hook/");
            hook.Start();
            // The listener serves exactly one request on a pool thread; the task's result is the
            // raw body, which the first post has to deliver.
            var received = Task.Run(() =>
            {
                var ctx = hook.GetContext();
                using (var reader = new StreamReader(ctx.Request.InputStream)) { string body = reader.ReadToEnd(); ctx.Response.Close(); return body; }
            });
            // The webhook address reaches the program through the config.json written before the
            // start.
            using (var app = new App(config: "{\"crm\":{\"webhookUrl\":\"http://127.0.0.1:" + hookPort + "/hook/\"}}"))
            {
                string first = "{ \"name\": \"Ali Kaya\" }";
                Assert.True((bool)app.Post("/api/crm/records", first)["webhookSent"]);
                Assert.Equal(first, await received.WaitAsync(TimeSpan.FromSeconds(30)));
                // Once the listener is closed the next forward fails; the answer reports
                // webhookSent false, and the record is still stored, as the count below shows.
                hook.Close();
                Assert.False((bool)app.Post("/api/crm/records", "{\"name\":\"Zeynep Çelik\"}")["webhookSent"]);
                Assert.Equal("[{\"name\":\"Zeynep \\u00C7elik\"},{\"name\":\"Ali Kaya\"}]", app.Json("/api/crm/records").ToJsonString());
                // Records posted at the same time are all kept.
                await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Task.Run(() => app.Post("/api/crm/records", "{\"n\":" + i + "}"))));
                // The two earlier records plus the twenty concurrent ones make 22, so no
                // concurrent write was lost.
                Assert.Equal(22, app.Json("/api/crm/records").AsArray().Count);
            }
        }

        // The report is written under a safe or timestamped name and ends the session; bad JSON is a 500.
        [Fact]
        public void ReportIsSavedAndEndsTheSession()
        {
            using (var app = new App())
            {
                app.Post("/api/session", "{\"id\":1}");
                // The space and the slash in the requested name each become an underscore, which
                // gives rapor_1_a.html under Data/Reports.
                var r = app.Post("/api/report/save", "{\"fileName\":\"rapor 1/a.html\",\"html\":\"<h1>x</h1>\"}");
                Assert.Equal("<h1>x</h1>", File.ReadAllText(Path.Combine(app.Data, "Reports", "rapor_1_a.html")));
                // Without sendEmail the mail part reports sent as false and carries the message
                // for a mail that was not requested.
                Assert.False((bool)r["email"]["sent"]);
                Assert.Equal("İstenmedi", (string)r["email"]["message"]);
                // Saving the report cleared the session that was posted before it.
                Assert.Equal("null", app.Send("GET", "/api/session").Body);

                // An empty name falls back to rapor_ followed by eight date digits and six time
                // digits.
                Assert.Matches(@"/Reports/rapor_\d{8}_\d{6}\.html$", (string)app.Post("/api/report/save", "{\"fileName\":\"\",\"html\":\"<p>y</p>\"}")["path"]);

                var bad = app.Send("POST", "/api/report/save", "not json");
                Assert.Equal(500, bad.Status);
                // A body that is not JSON gives status 500 with an error field in a JSON answer.
                Assert.NotNull((string)JsonNode.Parse(bad.Body)["error"]);
            }
        }

        // With sendEmail the report is mailed through the configured SMTP server (STARTTLS, login).
        [Fact]
        public void ReportIsMailedThroughTheConfiguredServer()
        {
            string home = Directory.CreateTempSubdirectory("zalmetix-smtp-").FullName;
            var psi = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // The script gets the folder that is also given to the program as HOME, plus the one
            // account it accepts; the first line it prints is the port it listens on.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "smtp_server.py"), home, "rapor@zalmerel.test", "gizli-1" }) psi.ArgumentList.Add(a);
            using (var smtp = Process.Start(psi))
            {
                string port = smtp.StandardOutput.ReadLine();
                // Builds a config whose email section points at the local server; only enabled and
                // the username change between the three saves.
                Func<bool, string, string> email = (enabled, user) => "{\"email\":{\"enabled\":" + (enabled ? "true" : "false") + ",\"smtpHost\":\"localhost\",\"smtpPort\":" + port +
                    ",\"username\":\"" + user + "\",\"password\":\"gizli-1\",\"toEmail\":\"musteri@example.com\"}}";
                string save = "{\"fileName\":\"m.html\",\"html\":\"<h1>Şarj %84</h1>\",\"sendEmail\":true,\"subject\":\"Rapor 7XK2QH3\"}";
                using (var app = new App(config: email(true, "rapor@zalmerel.test"), home: home))
                {
                    var sent = app.Post("/api/report/save", save)["email"];
                    Assert.Equal("E-posta gönderildi (musteri@example.com)", (string)sent["message"]);
                    Assert.True((bool)sent["sent"]);

                    // With mail disabled the save answers with its own message and nothing reaches
                    // the server.
                    app.Post("/api/config", email(false, "rapor@zalmerel.test"));
                    Assert.Equal("E-posta ayarı kapalı", (string)app.Post("/api/report/save", save)["email"]["message"]);
                    // An empty username is reported as missing mail details.
                    app.Post("/api/config", email(true, ""));
                    Assert.Equal("E-posta bilgileri eksik", (string)app.Post("/api/report/save", save)["email"]["message"]);
                }
                // Closing its input makes the server print what it received; one mail line
                // followed by end of output shows that the two refused saves sent nothing.
                smtp.StandardInput.Close();
                var mail = JsonNode.Parse(smtp.StandardOutput.ReadLine());
                Assert.Equal("rapor@zalmerel.test musteri@example.com Rapor 7XK2QH3", mail["from"] + " " + mail["to"] + " " + mail["subject"]);
                // The HTML body arrives unchanged, including its non-ASCII letter and its percent
                // sign.
                Assert.Equal("<h1>Şarj %84</h1>", (string)mail["html"]);
                Assert.Null(smtp.StandardOutput.ReadLine());
            }
            Directory.Delete(home, true);
        }
    }
}
