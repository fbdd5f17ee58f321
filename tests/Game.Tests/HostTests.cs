/*
 * Drives GameHost with a typed command script and checks the text it writes back, one line per
 * answered command, and that frames actually ran.
 */
using System.IO;
using Host;
using Xunit;

namespace Game.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartAnswersEveryTypedCommand()
        {
            var output = new StringWriter();
            var host = new GameHost(output);
            host.Start();

            host.Run(new StringReader("show Menu\nwait 1\nscene\nkey Escape\nclick Nowhere\nbogus\nquit\nscene\n"));

            // Trimming a trailing carriage return from each line keeps the comparison working with
            // CRLF output.
            string[] lines = System.Array.ConvertAll(output.ToString().Trim().Split('\n'), l => l.TrimEnd('\r'));
            Assert.Equal(new[]
            {
                "Menu", "waited 1 s", "Menu", "pressed Escape",
                "error: no active object at 'Nowhere'", "error: unknown command 'bogus'",
            }, lines[^6..]);
            Assert.True(UnityEngine.Time.frameCount > 60);
        }
    }
}
