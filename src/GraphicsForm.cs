/*
 * Builds a fixed-size dialog with three drop-down lists and, in the open release, one checkbox.
 * Each control opens on the value already in userdata/settings.cfg or in the launcher prefs. The
 * static arrays run parallel to the list items, so a selected index maps straight back to a preset
 * name, a size or the engine's window mode number. Only OK writes anything: it passes those values
 * to GraphicsSettings.Write and the checkbox state to Prefs.Set, while Cancel leaves every file as
 * it was.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Окно графики: набор, разрешение, режим окна и (в открытом выпуске) улучшения из папки Morrowind.
internal class GraphicsForm : Form
{
    /// <summary>
    /// Same order as PresetTitles; the name at the chosen index is the key into
    /// GraphicsSettings.Presets.
    /// </summary>
    static readonly string[] PresetNames = { "fast", "best" };
    static readonly string[] PresetTitles = { "Быстро", "Красиво" };
    /// <summary>
    /// The index is the engine's window mode number (0, 1, 2), so SelectedIndex is read and written
    /// unchanged.
    /// </summary>
    static readonly string[] Modes = { "Во весь экран", "Окно во весь экран", "В окне" };
    static readonly Size[] Sizes = { new Size(1280, 720), new Size(1366, 768), new Size(1600, 900), new Size(1920, 1080), new Size(2560, 1440) };

    readonly string userdata = Path.Combine(Launcher.root, "userdata");
    readonly ComboBox preset, resolution, mode;
    readonly CheckBox replacers;
    /// <summary>
    /// Holds the sizes in the same order as the resolution list items; the OK handler indexes it
    /// with SelectedIndex.
    /// </summary>
    readonly Size[] sizes;

    public GraphicsForm()
    {
        string settings = Path.Combine(userdata, "settings.cfg");
        Text = "MW-Online — графика";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var title = new Label { Text = "Настройки графики", AutoSize = true, Left = 16, Top = 14,
                                Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) };
        preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        resolution = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        Controls.Add(title);
        int y = 48;
        // Rows sit 34 px apart starting at y = 48, so after three rows y is 150, where the
        // checkbox or the buttons go.
        foreach (var row in new[] { Tuple.Create("Графика", preset), Tuple.Create("Разрешение", resolution), Tuple.Create("Режим", mode) })
        {
            Controls.Add(new Label { Text = row.Item1, AutoSize = true, Left = 16, Top = y + 3 });
            row.Item2.SetBounds(130, y, 200, 24);
            Controls.Add(row.Item2);
            y += 34;
        }

        // Открывается на том, что сейчас в settings.cfg.
        preset.Items.AddRange(PresetTitles);
        // A preset is picked only if every one of its keys has exactly its string value in the
        // file. A missing file gives null values, so p = -1 and Math.Max falls back to index 0,
        // "Быстро".
        int p = Array.FindIndex(PresetNames, n => GraphicsSettings.Presets[n].All(e => GraphicsSettings.Get(settings, e[0], e[1]) == e[2]));
        preset.SelectedIndex = Math.Max(0, p);

        int w, h;
        // If either key is missing or is not an integer, the primary screen size is used instead.
        Size now = int.TryParse(GraphicsSettings.Get(settings, "Video", "resolution x"), out w) &&
                   int.TryParse(GraphicsSettings.Get(settings, "Video", "resolution y"), out h)
            ? new Size(w, h) : Screen.PrimaryScreen.Bounds.Size;
        // now and the screen size are added so the current value is always listed. Distinct drops
        // a repeat such as 1920×1080, giving 5 to 7 entries ordered by width, then height. Because
        // now is always in sizes, IndexOf below never returns -1.
        sizes = Sizes.Concat(new[] { now, Screen.PrimaryScreen.Bounds.Size }).Distinct()
                     .OrderBy(s => s.Width).ThenBy(s => s.Height).ToArray();
        resolution.Items.AddRange(sizes.Select(s => (object)(s.Width + "×" + s.Height)).ToArray());
        resolution.SelectedIndex = Array.IndexOf(sizes, now);

        mode.Items.AddRange(Modes);
        int m;
        // A missing, non-numeric or out-of-range value falls back to 0, full screen.
        mode.SelectedIndex = int.TryParse(GraphicsSettings.Get(settings, "Video", "window mode"), out m) && m >= 0 && m < Modes.Length ? m : 0;

        // Outside the open release replacers stays null, and the OK handler checks for that before
        // saving the pref.
        if (Launcher.OpenRelease)
        {
            replacers = new CheckBox { Text = "Улучшения из папки Morrowind", AutoSize = true, Left = 16, Top = y,
                                       Checked = Prefs.Replacers(userdata) };
            Controls.Add(replacers);
            y += 30;
        }

        var ok = new Button { Text = "ОК" };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
        ok.SetBounds(126, y + 10, 100, 28);
        cancel.SetBounds(232, y + 10, 100, 28);
        ok.Click += (s, e) =>
        {
            Size size = sizes[resolution.SelectedIndex];
            GraphicsSettings.Write(settings, PresetNames[preset.SelectedIndex], size.Width, size.Height, mode.SelectedIndex);
            if (replacers != null) Prefs.Set(userdata, "replacers", replacers.Checked ? "true" : "false");
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = DialogResult.OK;
        };
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
        // The buttons end at y + 38, leaving 14 px below them.
        ClientSize = new Size(348, y + 52);
    }
}
