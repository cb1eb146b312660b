using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Launcher.root and Pack are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A client folder of a test's own, with Launcher.root and Pack pointed at it.
static class Client
{
    public static string New()
    {
        string root = Path.Combine(Path.GetTempPath(), "mw-online-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(Path.Combine(root, "userdata"));
        Launcher.root = root;
        Pack.Loaded = false;
        Pack.Name = Pack.Game = Pack.Graphics = Pack.Error = null;
        Pack.Custom = null;
        return root;
    }

    // Writes a file below the client folder, making its folders.
    public static string Write(string root, string name, string text)
    {
        string path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // MW-Online.exe and the engine stand-in, laid out as a player has them.
    public static void Install(string root)
    {
        File.Copy(Path.Combine(Bin, "MW-Online.exe"), Path.Combine(root, "MW-Online.exe"));
        Directory.CreateDirectory(Path.Combine(root, "engine"));
        File.Copy(Path.Combine(Bin, "openmw.exe"), Path.Combine(root, "engine", "openmw.exe"));
    }

    // Runs MW-Online.exe as the start command does; returns what it and the engine printed.
    public static string Run(string root, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "MW-Online.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true
        };
        psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "libkernel32.so");
        using (var p = Process.Start(psi))
        {
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("MW-Online.exe did not end: " + output.Result); }
            return output.Result;
        }
    }

    // A game folder whose masters have the CRC-32 that Game.Masters names: four bytes each.
    public static string Game(string dir)
    {
        foreach (string[] m in global::Game.Masters)
        {
            string stem = Path.GetFileNameWithoutExtension(m[0]);
            Write(dir, stem + ".bsa", "");
            foreach (string ext in new[] { ".cel", ".top", ".mrk" }) Write(dir, stem + ext, "");
            File.WriteAllBytes(Path.Combine(dir, m[0]), Crc(Convert.ToUInt32(m[1], 16)));
        }
        return dir;
    }

    // The four bytes whose CRC-32 is crc: the table steps run back from the wanted register.
    static byte[] Crc(uint crc)
    {
        var table = Enumerable.Range(0, 256).Select(i =>
        {
            uint c = (uint)i;
            for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        var k = new int[4];
        uint r = crc ^ 0xFFFFFFFFu;
        for (int i = 3; i >= 0; i--) { k[i] = Array.FindIndex(table, t => t >> 24 == r >> 24); r = (r ^ table[k[i]]) << 8; }
        var bytes = new byte[4];
        uint s = 0xFFFFFFFFu;
        for (int i = 0; i < 4; i++) { bytes[i] = (byte)(k[i] ^ s); s = table[k[i]] ^ (s >> 8); }
        return bytes;
    }
}
