/*
 * Runs the launcher end to end through Client.Run, whose output includes what the engine stub
 * prints. That is its arguments, the data, fallback-archive and content lines of openmw.cfg, and
 * the Video resolution and window mode lines. The other tests drive UpdateForm with the
 * mw-update.exe found next to the test assembly, and the --find-game switch.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void GameInsideStartsEngineWithArgumentsAndPlayerMods()
    {
        string root = Client.New();
        Client.Install(root);
        Client.Write(root, "data/Morrowind.esm", "");
        // The defaults bind Control 9 to key 44 and Control 11 to key 8. The assert further down
        // expects Control 9 in the player's file, with its attributes kept and key 8.
        Client.Write(root, "engine/mp-defaults/input_v3.xml",
            "<Control name=\"9\" a=\"b\">\n<KeyBinder key=\"44\"/></Control><Control name=\"11\">\n<KeyBinder key=\"8\"/></Control>");
        Client.Write(root, "engine/mp-defaults/settings.cfg", "[GUI]\ncolor topic enable = true\n");
        Client.Write(root, "userdata/settings.cfg", "[GUI]\nfont size = 16\n");
        string mod = Path.GetDirectoryName(Client.Write(root, "custom/example/example.omwscripts", ""));
        Client.Write(root, "mod/mp_client_mods.txt", "Пример | example.omwscripts | " + Launcher.ModHash(mod) + "\n");

        // Extra arguments reach the engine unchanged and quoted one by one, so "a b" stays a
        // single argument.
        string output = Client.Run(root, "--skip-menu", "a b");

        Assert.Contains("arguments: \"--skip-menu\" \"a b\"", output);
        Assert.Contains("content=example.omwscripts", output);
        // The player's openmw.cfg did not exist before, so it holds only the launcher's marked
        // block with the whitelisted mod.
        Assert.Equal(new[] { "# MW-Online: пишет MW-Online.exe, руками не править", "# Пример", "data=\"" + mod + "\"", "content=example.omwscripts", "# MW-Online: конец" },
                     File.ReadAllLines(Path.Combine(root, "userdata", "openmw.cfg")));
        Assert.Contains("name=\"9\" a=\"b\">\n<KeyBinder key=\"8\"", File.ReadAllText(Path.Combine(root, "userdata", "input_v3.xml")));
        // The player's font size stays, and the missing "color topic" key from mp-defaults is
        // added after it. This is the same result GraphicsSettings.AddMissing gives for the GUI
        // section.
        Assert.Equal(new[] { "[GUI]", "font size = 16", "color topic enable = true" }, File.ReadAllLines(Path.Combine(root, "userdata", "settings.cfg")));
        Assert.Contains("комплект с игрой", File.ReadAllText(Path.Combine(root, "userdata", "mw-online.log")));
    }

    [Fact]
    public void OpenReleaseWithoutReplacersPlaysFromMwBase()
    {
        string root = Client.New();
        Client.Install(root);
        string game = Client.Game(Path.Combine(root, "Morrowind", "Data Files"));
        Client.Write(game, "Music/Explore/a.mp3", "");
        Client.Write(game, "Textures/menu_book.dds", "");
        Client.Write(game, "Textures/tx_rock.dds", "");
        Client.Write(root, "mw-pack.yaml", "game: Morrowind\n");
        Client.Write(root, "mod/mp_content.txt", "Morrowind.esm\nTribunal.esm\nBloodmoon.esm\n");
        Client.Write(root, "userdata/settings.cfg", "");
        // With replacers = false in mw-online.cfg, the engine must read from userdata/mw-base
        // instead of the game folder.
        Client.Write(root, "userdata/mw-online.cfg", "replacers = false\n");

        string output = Client.Run(root);

        string mwBase = Path.Combine(root, "userdata", "mw-base");
        Assert.Contains("data=\"" + mwBase + "\"", output);
        Assert.DoesNotContain("data=\"" + game + "\"", output);
        // Since "not found" must not appear, the stub found every content file in a data folder,
        // here mw-base.
        Assert.Contains("content=Bloodmoon.esm", output);
        Assert.DoesNotContain("not found", output);
        // Music is linked as a reparse point rather than copied. In Textures, only menu_book.dds
        // is carried over and tx_rock.dds is left out.
        Assert.True(File.GetAttributes(Path.Combine(mwBase, "Music")).HasFlag(FileAttributes.ReparsePoint));
        Assert.True(File.Exists(Path.Combine(mwBase, "Music", "Explore", "a.mp3")));
        Assert.Equal(new[] { "menu_book.dds" }, Directory.GetFiles(Path.Combine(mwBase, "Textures")).Select(Path.GetFileName));
        // a hard link: what changes in the game changes in mw-base
        File.AppendAllText(Path.Combine(game, "Morrowind.bsa"), "x");
        Assert.Equal("x", File.ReadAllText(Path.Combine(mwBase, "Morrowind.bsa")));
    }

    [Fact]
    public void FailingUpdaterShowsItsError()
    {
        string root = Client.New();
        string updater = Path.Combine(root, "bin", "mw-update.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(updater));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mw-update.exe"), updater);
        // The test expects the copied updater to exit with this code. The finally block clears the
        // variable so later tests get a normal updater run.
        Environment.SetEnvironmentVariable("MW_UPDATE_EXIT", "5");
        try
        {
            using (var form = new UpdateForm(updater))
            {
                form.Show();
                Button retry = form.Controls.OfType<Button>().First(b => b.Text == "Повторить");
                // Pumps the message loop for up to 1500 × 20 ms = 30 s until the retry button
                // shows, since the result arrives from the updater's worker thread.
                for (int i = 0; i < 1500 && !retry.Visible; i++) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.Equal("Обновление не удалось", form.Controls[0].Text);
                Assert.Equal("Сервер обновлений ответил ошибкой (код 5)", form.Controls[1].Text);
            }
        }
        finally { Environment.SetEnvironmentVariable("MW_UPDATE_EXIT", null); }
    }

    [Fact]
    public void UpdaterEndingAfterTheWindowClosedIsLeftAlone()
    {
        // The window is built, shown and closed before the updater call below, as when the player
        // closes it during an update.
        var form = new UpdateForm(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mw-update.exe"));
        form.Show();
        form.Close();
        // what the worker thread runs once the window is gone; a throw here ends the program
        typeof(UpdateForm).GetMethod("RunUpdater", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false });
    }

    [Fact]
    public void FindGameWritesTheResultFirst()
    {
        string root = Client.New();
        Client.Install(root);
        string game = Client.Game(Path.Combine(root, "Morrowind", "Data Files"));
        string log = Path.Combine(root, "userdata", "game-search.log");
        Client.Write(root, "mw-pack.yaml", "game: Morrowind\n");
        Client.Run(root, "--find-game");
        // The first line gives the verdict, OK with the path or НЕТ, before the reasons.
        Assert.Equal(new[] { "OK " + game, game + " — годится" }, File.ReadAllLines(log));

        Client.Write(root, "mw-pack.yaml", "game: Empty\n");
        // The second run replaces the log rather than appending to it, since exactly two lines are
        // expected.
        Client.Run(root, "--find-game");
        Assert.Equal(new[] { "НЕТ", Path.Combine(root, "Empty") + " — нет Morrowind.esm ни в самой папке, ни в Data Files" }, File.ReadAllLines(log));
    }
}
