/*
 * Runs the version check twice against one HTTPS server and one CONNECT proxy. The first run uses
 * a Settings.xml that turns the proxy on, and the second runs after that file is deleted. The test
 * checks that only the first run reached the proxy, and that the second run cannot reach the host
 * name that only the proxy maps.
 */
using System.IO;
using Xunit;

namespace TeldaTia.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void CheckGoesThroughTheSignServiceProxyOnlyWhenItsSettingsTurnItOn()
        {
            string folder = Path.Combine(RunningProgram.DataFolder, "VELTARA", "SignService");
            using (var server = new HttpsServer())
            using (var proxy = new ConnectProxy())
            {
                // The manifest version equals the installed one, so a successful check ends on the
                // up-to-date title.
                server.Reply("/version.json", 200, "{\"Version\":\"1.0.0.0\",\"UpdateUrls\":[\"https://localhost/setup.msi\"]}");
                // .NET never sends localhost to a proxy, so the manifest is asked for under a name
                // that only the test's proxy resolves.
                string url = server.Url("/version.json").Replace("localhost", "update.test");
                Settings.Unsigned(url);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Settings.xml"),
                    "<Settings><UsedProxy>true</UsedProxy><PxAddress>localhost</PxAddress><PxPort>" + proxy.Port + "</PxPort></Settings>");
                // The finally deletes the settings file even if this run fails, so the direct run
                // below starts without it.
                try
                {
                    var program = new RunningProgram();
                    program.WaitForResult();
                    Assert.Equal("Bạn đang sử dụng phiên bản mới nhất.", program.Text("lbTitle"));
                    program.CloseWindow();
                }
                finally { File.Delete(Path.Combine(folder, "Settings.xml")); }
                // The one recorded request must be a CONNECT to update.test with the server's
                // port, followed by a space.
                Assert.StartsWith("CONNECT " + new System.Uri(url).Authority + " ", Assert.Single(proxy.Requests));

                // Without the settings file the request goes direct, where update.test does not resolve.
                var direct = new RunningProgram();
                direct.WaitForResult();
                Assert.Contains("Không kết nối được tới \"" + url + "\"", direct.Text("lbDetails"));
                direct.CloseWindow();
                // The count is still one, so the run without settings did not use the proxy.
                Assert.Single(proxy.Requests);
            }
        }
    }
}
