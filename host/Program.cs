using System;

namespace Host
{
    /// <summary>
    /// The start: loads "Menu" (or the scene named by the first argument, as the editor plays any scene)
    /// and reads typed commands from standard input until quit or its end.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new GameHost(Console.Out);
            host.Start(args.Length > 0 ? args[0] : "Menu");
            host.Run(Console.In);
            return 0;
        }
    }
}
