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

            host.Run(new StringReader("show\nwait 1\nscene\nkey Escape\nclick Nowhere\nbogus\nquit\nscene\n"));

            string[] lines = output.ToString().Trim().Split('\n');
            Assert.Equal(new[]
            {
                "(no active objects)", "waited 1 s", "Menu", "pressed Escape",
                "error: no active object at 'Nowhere'", "error: unknown command 'bogus'",
            }, System.Array.ConvertAll(lines, l => l.TrimEnd('\r')));
            Assert.True(UnityEngine.Time.frameCount > 60);
        }
    }
}
