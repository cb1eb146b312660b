using System;
using System.IO;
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
}
