/*
 * Two tests run Check.Report on a fresh client folder from Client.New and look up lines in the
 * returned list. In the first, data holds a.nif and b.dds and mod holds b.dds and c.dds. Each
 * folder therefore reports 2 loose files, and only mod's b.dds counts as overriding; Morrowind.esm
 * is not counted as loose.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

public class CheckTests
{
    [Fact]
    public void ReportCountsLooseAndOverridingFiles()
    {
        string root = Client.New();
        Client.Write(root, "data/Morrowind.esm", "");
        Client.Write(root, "data/meshes/a.nif", "");
        Client.Write(root, "data/textures/b.dds", "");
        Client.Write(root, "mod/textures/b.dds", "");
        Client.Write(root, "mod/textures/c.dds", "");

        var report = Check.Report(Path.Combine(root, "userdata"));

        int data = report.IndexOf("  " + Path.Combine(root, "data")), mod = report.IndexOf("  " + Path.Combine(root, "mod"));
        Assert.Equal("      россыпью 2 файлов, из них перекрывают раньшие: 0", report[data + 1]);
        Assert.Equal("      россыпью 2 файлов, из них перекрывают раньшие: 1", report[mod + 1]);
    }

    [Fact]
    public void GameInSteamLibraryIsFoundAndReported()
    {
        string root = Client.New();
        string steam = Path.Combine(root, "Steam");
        string game = Client.Game(Path.Combine(steam, "steamapps", "common", "Morrowind", "Data Files"));
        // Points the current user's Steam SteamPath registry value at the temp folder. The finally
        // block restores the old value, or deletes it if there was none, because this writes to
        // the real registry.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            object old = key.GetValue("SteamPath");
            key.SetValue("SteamPath", steam);
            try
            {
                var report = Check.Report(Path.Combine(root, "userdata"));
                Assert.Contains("  " + game + " — годится", report);
                Assert.Contains("  " + game, report);
            }
            finally
            {
                if (old != null) key.SetValue("SteamPath", old);
                else key.DeleteValue("SteamPath");
            }
        }
    }
}
