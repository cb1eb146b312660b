/*
 * Tests GraphicsSettings and GraphicsForm against files in a fresh Client.New folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void NewSettingsStartFromDefaultsAndKeysChangeInPlace()
    {
        string root = Client.New();
        Client.Write(root, "engine/mp-defaults/settings.cfg", "# defaults\n[Video]\nresolution x = 800\nvsync = false\n\n[GUI]\nfont size = 16\n");
        string settings = Path.Combine(root, "userdata", "settings.cfg");

        // With no settings.cfg, the first Write starts from the defaults written above. The second
        // Write finds every key and changes it in place. The new Video keys go after vsync, the
        // last line of that section, ahead of the blank line before [GUI]; the other sections are
        // appended after it.
        GraphicsSettings.Write(settings, "fast", 1280, 720, 2);
        GraphicsSettings.Write(settings, "best", 1920, 1080, 0);

        var lines = File.ReadAllLines(settings);
        Assert.Equal(new[] { "# defaults", "[Video]", "resolution x = 1920", "vsync = false", "antialiasing = 4", "resolution y = 1080", "window mode = 0", "", "[GUI]", "font size = 16" },
                     lines.Take(10));
        // The fast preset's "enable shadows = false" line was rewritten rather than duplicated.
        Assert.Single(lines, "enable shadows = true");
        Assert.Equal("12288", GraphicsSettings.Get(settings, "Camera", "viewing distance"));
    }

    [Fact]
    public void AddMissingLeavesPresentKeys()
    {
        string root = Client.New();
        string defaults = Client.Write(root, "defaults.cfg", "[GUI]\ncolor topic enable = false\ncolor topic specific = 0.45 0.5 0.8 1\nfont size = 10\n");
        string settings = Client.Write(root, "userdata/settings.cfg", "[GUI]\ncolor topic enable = true\n[Video]\nvsync = true\n");

        // Only "color topic specific" is missing: "color topic enable" keeps true, and "font size"
        // lacks the prefix. The new line goes after the last GUI line, before [Video].
        GraphicsSettings.AddMissing(settings, defaults, "GUI", "color topic ");

        Assert.Equal(new[] { "[GUI]", "color topic enable = true", "color topic specific = 0.45 0.5 0.8 1", "[Video]", "vsync = true" },
                     File.ReadAllLines(settings));
    }

    [Fact]
    public void GraphicsWindowWritesTheChosenValues()
    {
        string root = Client.New();
        using (var form = new GraphicsForm())
        {
            form.Show();
            // The combo boxes come back in the order they were added: preset, resolution, mode.
            // Single on the checkbox requires Launcher.OpenRelease to be true here.
            var boxes = form.Controls.OfType<ComboBox>().ToList();
            boxes[0].SelectedItem = "Красиво";
            // The item text uses the × sign, exactly as the form builds it.
            boxes[1].SelectedItem = "1280×720";
            boxes[2].SelectedItem = "В окне";
            form.Controls.OfType<CheckBox>().Single().Checked = false;
            // PerformClick runs the OK handler directly, so the form writes its files without
            // being opened as a dialog.
            form.Controls.OfType<Button>().First(b => b.Text == "ОК").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        string settings = Path.Combine(root, "userdata", "settings.cfg");
        Assert.Equal("true", GraphicsSettings.Get(settings, "Shadows", "enable shadows"));
        Assert.Equal("720", GraphicsSettings.Get(settings, "Video", "resolution y"));
        Assert.Equal("2", GraphicsSettings.Get(settings, "Video", "window mode"));
        Assert.False(Prefs.Replacers(Path.Combine(root, "userdata")));
    }
}
