// Stands in for the game emulators boej_v2.exe (Inazuma Eleven 3) and cs_v2.exe (Chrono Stones).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

static class Program
{
    static int Main(string[] args)
    {
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        // The title id follows the name the stand-in was copied under, as the launcher's saves do.
        string titleId = name.StartsWith("cs", StringComparison.OrdinalIgnoreCase) ? "0004000000136D00" : "00040000000F7F00";
        Console.Error.WriteLine("[emu] " + name + " (" + titleId + ") started, pid " + System.Diagnostics.Process.GetCurrentProcess().Id);

        // Arguments: the ROM path first, then options such as --data <dir> and --recompiled <dll>.
        string rom = args.Length > 0 ? args[0] : null;
        string dataDir = null;
        for (int i = 0; i < args.Length; i++)
        {
            Console.Error.WriteLine("[emu] arg " + i + ": " + args[i]);
            if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[i + 1];
        }
        Console.Error.WriteLine("[emu] rom " + (rom != null && File.Exists(rom) ? "found" : "MISSING") + ": " + rom);
        IDictionary env = Environment.GetEnvironmentVariables();
        foreach (string key in env.Keys.Cast<string>().Where(k => k.StartsWith("IE3_")).OrderBy(k => k))
            Console.Error.WriteLine("[emu] env " + key + "=" + env[key]);

        // Without --data the real IE3 emulator keeps its data in the roaming zakuro folder.
        if (dataDir == null) dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zakuro");
        string saveDir = Path.Combine(dataDir, "user", "savedata", titleId);
        Directory.CreateDirectory(saveDir);
        string savePath = Path.Combine(saveDir, "save.bin");
        File.AppendAllText(savePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Path.GetFileName(rom ?? "") + "\n");
        Console.Error.WriteLine("[emu] save written: " + savePath);

        // A co-op launch joins its room on the relay; the connection stays open while the game runs.
        TcpClient room = null;
        string relay = Environment.GetEnvironmentVariable("IE3_COOP_RELAY");
        string code = Environment.GetEnvironmentVariable("IE3_COOP_ROOM");
        if (!string.IsNullOrEmpty(relay) && !string.IsNullOrEmpty(code))
        {
            int colon = relay.LastIndexOf(':');
            IPAddress ip;
            int port;
            // Only a relay stand-in on a loopback address is ever joined.
            if (colon > 0 && IPAddress.TryParse(relay.Substring(0, colon), out ip) && IPAddress.IsLoopback(ip) && int.TryParse(relay.Substring(colon + 1), out port))
            {
                try
                {
                    room = new TcpClient();
                    if (!room.ConnectAsync(ip, port).Wait(3000)) throw new TimeoutException("timeout");
                    string role = Environment.GetEnvironmentVariable("IE3_COOP_MODE") ?? "host";
                    byte[] line = Encoding.ASCII.GetBytes("ROOM " + code + " " + role + "\n");
                    room.GetStream().Write(line, 0, line.Length);
                    Console.Error.WriteLine("[emu] joined room " + code + " as " + role + " on " + relay);
                }
                catch (Exception ex) { Console.Error.WriteLine("[emu] relay " + relay + " unreachable: " + ex.GetBaseException().Message); }
            }
            else Console.Error.WriteLine("[emu] relay " + relay + " is not a loopback address: room not joined");
        }

        int seconds, exitCode;
        if (!int.TryParse(Environment.GetEnvironmentVariable("EMU_SECONDS"), out seconds)) seconds = 3;
        if (!int.TryParse(Environment.GetEnvironmentVariable("EMU_EXIT_CODE"), out exitCode)) exitCode = 0;
        Thread.Sleep(seconds * 1000);
        if (room != null) room.Close();
        Console.Error.WriteLine("[emu] exiting with code " + exitCode);
        return exitCode;
    }
}
