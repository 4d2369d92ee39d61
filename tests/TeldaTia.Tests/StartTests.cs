/*
 * Tests start-up against a local HTTPS server serving a fixed version file. The interactive start
 * must show the window with its title, and closing the window ends the test. The silent start must
 * end without ever showing a window, after requesting the version file.
 */
using Xunit;

namespace TeldaTia.Tests
{
    public class StartTests
    {
        const string SameVersion = "{\"Version\":\"1.0.0.0\",\"UpdateUrls\":[\"https://localhost/setup.msi\"]}";

        [Fact]
        public void InteractiveStartShowsTheWindowAndCloseEndsIt()
        {
            using (var server = new HttpsServer())
            {
                server.Reply("/version.json", 200, SameVersion);
                Settings.Unsigned(server.Url("/version.json"));
                var program = new RunningProgram();

                program.WaitForResult();
                Assert.True(program.OnUi(f => f.Visible));
                Assert.Equal("VELTARA Sign Service Updater", program.OnUi(f => f.Text));
                program.CloseWindow();
            }
        }

        [Fact]
        public void SilentStartWithNoNewerVersionEndsWithoutShowingTheWindow()
        {
            using (var server = new HttpsServer())
            {
                server.Reply("/version.json", 200, SameVersion);
                Settings.Unsigned(server.Url("/version.json"));
                var program = new RunningProgram("/silent");

                bool shown = false;
                // Up to 1500 polls, each calling Ended(20), stopping once the program ends; |=
                // keeps shown true once any poll sees a visible form.
                for (int i = 0; i < 1500 && !program.Ended(20); i++)
                {
                    var form = RunningProgram.FindForm();
                    shown |= form != null && form.Visible;
                }
                // Ended(0) fails if the loop ran out before the program ended.
                Assert.True(program.Ended(0));
                Assert.False(shown);
                Assert.Contains("/version.json", server.Requests);
            }
        }
    }
}
