using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZalmeTix.Tests
{
    public class StartTests
    {
        // The data folders and an empty record list are made, and the page is served on the first port.
        [Fact]
        public void StartCreatesTheDataFolderAndServesThePage()
        {
            using (var app = new App())
            {
                Assert.Equal("[]", File.ReadAllText(Path.Combine(app.Data, "CRM", "records.json")));
                Assert.True(Directory.Exists(Path.Combine(app.Data, "Reports")));
                var page = app.Send("GET", "/");
                Assert.Equal(200, page.Status);
                Assert.Equal("text/html; charset=utf-8", page.Type);
                Assert.Contains("<h1>Zalmerel Teşhis Tespit Yazılımı</h1>", page.Body);
            }
        }

        // A held port is passed over for the next one.
        [Fact]
        public void StartBindsTheNextPortWhenTheFirstIsHeld()
        {
            var held = new TcpListener(IPAddress.Loopback, 47500);
            held.Start();
            try
            {
                using (var app = new App(port: 47501))
                    Assert.Equal(200, app.Send("GET", "/index.html").Status);
            }
            finally { held.Stop(); }
        }

        // A foreign Origin is refused, a preflight answered, an unknown file is 404.
        [Fact]
        public void RequestsAreGuardedAndUnknownFilesAreNotFound()
        {
            using (var app = new App())
            {
                Assert.Equal(403, app.Send("GET", "/api/config", origin: "http://evil.example").Status);
                Assert.Equal(200, app.Send("GET", "/api/config", origin: "http://127.0.0.1:47500").Status);
                Assert.Equal(200, app.Send("OPTIONS", "/api/config").Status);
                var missing = app.Send("GET", "/css/none.css");
                Assert.Equal(404, missing.Status);
                Assert.Equal("Not Found", missing.Body);
            }
        }
    }
}
