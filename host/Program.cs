using System;
using System.IO;

namespace RiftHost
{
    /// <summary>
    /// The start: boots the stand-in world, loads the plug-in as the mod loader does, then runs one typed
    /// line at a time from standard input until it ends.
    /// Options: --config DIR (config folder, default ./config), --mods (also load the other plug-ins' stand-ins),
    /// --lang LANGUAGE (the game's selected language, e.g. Korean; default English).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = Path.Combine(Directory.GetCurrentDirectory(), "config");
            bool mods = false;
            string lang = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = Path.GetFullPath(args[++i]);
                else if (args[i] == "--mods") mods = true;
                else if (args[i] == "--lang" && i + 1 < args.Length) lang = args[++i];
                else { System.Console.Error.WriteLine("usage: RiftHost [--config DIR] [--mods] [--lang LANGUAGE]"); return 2; }
            }
            HostSession session = HostSession.Boot(config, mods, lang);
            string line;
            while ((line = System.Console.In.ReadLine()) != null) session.Run(line);
            return 0;
        }
    }
}
