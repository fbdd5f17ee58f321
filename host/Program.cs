using System;

namespace Host
{
    /// <summary>The start: loads "Menu" and reads typed commands from standard input until quit or its end.</summary>
    public static class Program
    {
        public static int Main()
        {
            var host = new GameHost(Console.Out);
            host.Start();
            host.Run(Console.In);
            return 0;
        }
    }
}
