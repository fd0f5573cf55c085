/*
 * Tests the Wi-Fi connect endpoint and the start-time auto-connect through App, checking results
 * by the JSON API and the wlan/state.json file under app.Machine, whose profiles map each SSID to
 * its password. The first test posts explicit values, then an empty body that falls back to
 * config, then an empty SSID; the second waits for the configured network with autoConnect on and
 * checks nothing is written with it off.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace ZalmeTix.Tests
{
    public class WifiTests
    {
        /// <summary>
        /// Reads and parses the file anew on each call, so every assertion sees the latest write;
        /// it throws if the file does not exist yet.
        /// </summary>
        static JsonNode State(App app) => JsonNode.Parse(File.ReadAllText(Path.Combine(app.Machine, "wlan", "state.json")));

        // The profile reaches netsh with both values escaped and back, and the machine joins the network.
        [Fact]
        public void ConnectAddsTheProfileAndJoinsTheNetwork()
        {
            using (var app = new App(config: "{\"wifi\":{\"ssid\":\"Depo\",\"password\":\"depo-1234\"}}"))
            {
                // The & in the SSID and < in the password must come back unchanged in the state
                // file.
                var r = app.Post("/api/wifi/connect", "{\"ssid\":\"Dükkan & Co\",\"password\":\"p<1\"}");
                Assert.True((bool)r["ok"]);
                Assert.StartsWith("Profile Dükkan & Co is added on interface Wi-Fi.", (string)r["message"]);
                Assert.EndsWith("Connection request was completed successfully.", (string)r["message"]);
                Assert.Equal("p<1", (string)State(app)["profiles"]["Dükkan & Co"]);
                Assert.Equal("Wi-Fi: Dükkan & Co", (string)app.Json("/api/live")["wifiSsid"]);

                // A body without values takes them from the config's wifi section.
                Assert.True((bool)app.Post("/api/wifi/connect", "{}")["ok"]);
                // The profile is stored under the config's SSID with the config's password.
                Assert.Equal("depo-1234", (string)State(app)["profiles"]["Depo"]);
                Assert.Equal("Wi-Fi: Depo", (string)app.Json("/api/live")["wifiSsid"]);

                // An explicit empty SSID is not replaced by the config value; it fails.
                var empty = app.Post("/api/wifi/connect", "{\"ssid\":\"\"}");
                Assert.False((bool)empty["ok"]);
                Assert.Equal("Wi-Fi SSID boş.", (string)empty["message"]);
            }
        }

        // The configured network is joined at start only when autoConnect is true.
        [Fact]
        public void AutoConnectJoinsTheConfiguredNetworkAtStart()
        {
            using (var app = new App(config: "{\"wifi\":{\"autoConnect\":true,\"ssid\":\"Ev\",\"password\":\"ev-5678\"}}"))
            {
                var sw = Stopwatch.StartNew();
                // Polls every 200 ms, failing after 20 seconds, since the join may finish after
                // the app answers.
                while ((string)app.Json("/api/live")["wifiSsid"] != "Wi-Fi: Ev")
                {
                    Assert.True(sw.Elapsed.TotalSeconds < 20, "not connected after the start");
                    Thread.Sleep(200);
                }
            }
            using (var app = new App(config: "{\"wifi\":{\"autoConnect\":false,\"ssid\":\"Ev\",\"password\":\"ev-5678\"}}"))
            {
                // A fixed wait gives any background join time to happen before asserting it did
                // not.
                Thread.Sleep(3000);
                Assert.NotEqual("Wi-Fi: Ev", (string)app.Json("/api/live")["wifiSsid"]);
                Assert.False(File.Exists(Path.Combine(app.Machine, "wlan", "state.json")));
            }
        }
    }
}
