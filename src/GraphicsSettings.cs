/*
 * Every write path loads the whole file as a list of lines, edits that list in memory through Set
 * and saves it once. As a result, comments, blank lines and untouched keys keep their text and
 * order. Reads go through Entries, which turns lines into section, key and value triples, and Get
 * rereads the file on every call. Write applies a named preset plus resolution and window mode,
 * WriteFrom copies every key from another cfg file, and AddMissing only fills in absent keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// settings.cfg движка: строки [Раздел], «ключ = значение» и комментарии #.
// Ключ, что уже есть, меняется на месте, новый дописывается в конец своего раздела.
static class GraphicsSettings
{
    // Наборы графики: раздел, ключ, значение.
    public static readonly Dictionary<string, string[][]> Presets = new Dictionary<string, string[][]> {
        { "fast", new[] {
            new[] { "Shadows", "enable shadows", "false" },
            new[] { "Terrain", "distant terrain", "false" },
            new[] { "Camera", "viewing distance", "4096" },
            new[] { "Water", "shader", "false" },
            new[] { "Video", "antialiasing", "0" } } },
        { "best", new[] {
            new[] { "Shadows", "enable shadows", "true" },
            new[] { "Terrain", "distant terrain", "true" },
            new[] { "Camera", "viewing distance", "12288" },
            new[] { "Water", "shader", "true" },
            new[] { "Video", "antialiasing", "4" } } },
    };

    /// <summary>
    /// Nothing is written here. A missing settings file starts from
    /// engine/mp-defaults/settings.cfg, or from an empty list if that is missing too, in which case
    /// Set creates each section.
    /// </summary>
    static List<string> Load(string settings)
    {
        if (File.Exists(settings)) return File.ReadAllLines(settings).ToList();
        // новый settings.cfg начинается с настроек по умолчанию
        string defaults = Path.Combine(Launcher.root, "engine", "mp-defaults", "settings.cfg");
        return File.Exists(defaults) ? File.ReadAllLines(defaults).ToList() : new List<string>();
    }

    static void Save(string settings, List<string> lines)
    {
        // Writes UTF-8 without a byte order mark. WriteAllLines creates no folders, so the folder
        // of settings must already exist.
        File.WriteAllLines(settings, lines, new UTF8Encoding(false));
    }

    static string Section(string line)
    {
        string t = line.Trim();
        // "[ Video ]" gives "Video"; any line that is not a header gives null.
        return t.StartsWith("[") && t.EndsWith("]") ? t.Substring(1, t.Length - 2).Trim() : null;
    }

    static string Key(string line)
    {
        int eq = line.IndexOf('=');
        // eq > 0 means a line beginning with '=' has no key, and lines starting with # are
        // ignored; "resolution x = 800" gives "resolution x".
        return eq > 0 && !line.TrimStart().StartsWith("#") ? line.Substring(0, eq).Trim() : null;
    }

    // Строки «ключ = значение» по разделам: раздел, ключ, значение.
    static IEnumerable<string[]> Entries(IEnumerable<string> lines)
    {
        // Keys before the first section header are skipped. The value is everything after the
        // first '=', trimmed, so "a = b = c" yields "b = c".
        string section = null;
        foreach (string line in lines)
        {
            string s = Section(line), k = Key(line);
            if (s != null) section = s;
            else if (k != null && section != null) yield return new[] { section, k, line.Substring(line.IndexOf('=') + 1).Trim() };
        }
    }

    static void Set(List<string> lines, string section, string key, string value, bool keep)
    {
        // last is the header or the last non-blank line of the section, so a new key lands right
        // after the section's content and before the blank line that separates it from the next
        // section. If a section occurs twice, last ends up in the final occurrence.
        int last = -1;
        string current = null;
        for (int i = 0; i < lines.Count; i++)
        {
            string s = Section(lines[i]);
            if (s != null) { current = s; if (s == section) last = i; continue; }
            if (current != section) continue;
            // Only the first matching key is touched. With keep the old value stays; otherwise the
            // whole line is rewritten as "key = value", dropping its former spacing.
            if (Key(lines[i]) == key) { if (!keep) lines[i] = key + " = " + value; return; }
            if (lines[i].Trim() != "") last = i;
        }
        if (last < 0)
        {
            // A missing section is appended after one blank separator line, unless the list is
            // empty or already ends with a blank line.
            if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
            lines.Add("[" + section + "]");
            last = lines.Count - 1;
        }
        lines.Insert(last + 1, key + " = " + value);
    }

    public static string Get(string settings, string section, string key)
    {
        // Returns null when the file or the key is absent; the first occurrence wins.
        if (!File.Exists(settings)) return null;
        var e = Entries(File.ReadAllLines(settings)).FirstOrDefault(x => x[0] == section && x[1] == key);
        return e == null ? null : e[2];
    }

    /// <summary>
    /// Дописывает в раздел section недостающие ключи из defaults, что начинаются с prefix.
    /// </summary>
    public static void AddMissing(string settings, string defaults, string section, string prefix)
    {
        var lines = Load(settings);
        // defaults must exist, since ReadAllLines throws otherwise. keep = true leaves present
        // values alone, so only absent keys are added.
        foreach (var e in Entries(File.ReadAllLines(defaults)))
            if (e[0] == section && e[1].StartsWith(prefix)) Set(lines, e[0], e[1], e[2], true);
        Save(settings, lines);
    }

    // Набор графики сборки (файл в виде settings.cfg) — в settings.cfg игрока.
    public static void WriteFrom(string settings, string source)
    {
        var lines = Load(settings);
        foreach (var e in Entries(File.ReadAllLines(source))) Set(lines, e[0], e[1], e[2], false);
        Save(settings, lines);
    }

    // windowMode как в движке: 0 — во весь экран, 1 — окно во весь экран, 2 — в окне.
    public static void Write(string settings, string preset, int width, int height, int windowMode)
    {
        var lines = Load(settings);
        // An unknown preset name throws KeyNotFoundException from the dictionary.
        foreach (var e in Presets[preset]) Set(lines, e[0], e[1], e[2], false);
        Set(lines, "Video", "resolution x", width.ToString(), false);
        Set(lines, "Video", "resolution y", height.ToString(), false);
        Set(lines, "Video", "window mode", windowMode.ToString(), false);
        Save(settings, lines);
    }
}
