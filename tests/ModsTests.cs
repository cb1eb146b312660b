/*
 * The first test writes a whitelist with a title, file and hash on each line: good's hash matches,
 * other's "00" does not, and stray is not listed at all. After UserMods, the lines outside the
 * marked block keep their order. The old block with content=old.omwscripts is dropped, and a new
 * block at the end lists only good, plus a comment for each skipped mod giving its actual hash.
 * The second test checks required files by size: "abc" is 3 bytes against the 10 required, and
 * Project Tamriel's files are absent.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ModsTests
{
    [Fact]
    public void OnlyListedModsWithTheirSumAreConnected()
    {
        string root = Client.New();
        string userdata = Path.Combine(root, "userdata");
        string good = Client.Write(root, "custom/a/good/good.omwscripts", "");
        string other = Client.Write(root, "custom/b/other.omwscripts", "changed");
        string stray = Client.Write(root, "custom/c/stray.omwscripts", "");
        Client.Write(root, "mod/mp_client_mods.txt", "Хороший | good.omwscripts | " + Launcher.ModHash(Path.GetDirectoryName(good)) + "\nДругой | other.omwscripts | 00\n");
        Client.Write(root, "userdata/openmw.cfg", "fallback=a\n# MW-Online: пишет MW-Online.exe, руками не править\ncontent=old.omwscripts\n# MW-Online: конец\nencoding=win1251\n");

        Launcher.UserMods(root, userdata, null);

        Assert.Equal(new[] {
            "fallback=a", "encoding=win1251", "# MW-Online: пишет MW-Online.exe, руками не править",
            "# Хороший", "data=\"" + Path.GetDirectoryName(good) + "\"", "content=good.omwscripts",
            "# пропущено: " + other + " — не та версия (сумма " + Launcher.ModHash(Path.GetDirectoryName(other)) + ")",
            "# пропущено: " + stray + " — этого мода нет в белом списке",
            "# MW-Online: конец" }, File.ReadAllLines(Path.Combine(userdata, "openmw.cfg")));
    }

    [Fact]
    public void AddOnOfAnotherSizeOrMissingIsShown()
    {
        string root = Client.New();
        Client.Write(root, "mod/mp_requirements.txt", "need|Tamriel Rebuilt|TR_Mainland.esm:10|TR=https://example.org/tr\nneed|Project Tamriel|Sky_Main.esm:5,Cyr_Main.esm:6\n");
        string tr = Client.Write(root, "tamriel/TR_Mainland.esm", "abc");

        var parts = Needs.Read();
        Needs.Check(parts, Launcher.DataDirs(null));

        Assert.Equal(new[] { "TR_Mainland.esm другой версии (3 байт, нужно 10): " + tr }, parts[0].Problems);
        Assert.Equal(new[] { "не установлено" }, parts[1].Problems);
        // NeedForm must show the missing part's problem as a label.
        using (var form = new NeedForm(null, new System.Collections.Generic.List<string>(), parts))
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith("не установлено"));
    }
}
