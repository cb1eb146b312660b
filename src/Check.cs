/*
 * Writes installation diagnostics. Line packs the kit type, pack, game and folders into one log
 * line, and Report builds a full report as a list of lines. Both call Pack.Load first and then
 * read Pack and Launcher state. Report lists the data folders in load order and uses Loose to
 * count the loose files each folder overrides. It then lists plugins the server list does not
 * allow, and lines that openmw.cfg marks as skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class Check {

    // комплект, сборка, игра и папки — разом в одну строку журнала
    public static string Line(string userdata, string game) {
        Pack.Load();
        var parts = new List<string> { Launcher.OpenRelease ? "открытый выпуск" : "комплект с игрой" };
        if (Pack.Name != null) parts.Add("сборка «" + Pack.Name + "»");
        if (game != null) parts.Add("игра: " + game);
        if (Launcher.OpenRelease) parts.Add("улучшения из папки Morrowind: " + (Prefs.Replacers(userdata) ? "да" : "нет"));
        // The count is the TamrielDirs count minus one, never below zero: three folders print 2,
        // none prints 0.
        if (Launcher.OpenRelease) parts.Add("папок в tamriel: " + Math.Max(0, Launcher.TamrielDirs().Count - 1));
        // Custom folders are shown relative to Launcher.root by cutting its length and the leading
        // backslash: with root C:\MW, C:\MW\custom\a prints custom\a.
        parts.Add("custom: " + string.Join(", ", Pack.CustomDirs().Select(d => d.Substring(Launcher.root.Length).TrimStart('\\'))));
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + string.Join("; ", parts);
    }

    // Файлы в подпапках этой папки по относительному имени, без вложенных папок данных из списка.
    static Dictionary<string, string> Loose(string dir, List<string> others) {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only folders strictly inside dir count, and the trailing separator keeps "data2" from
        // matching "data".
        char sep = Path.DirectorySeparatorChar;
        var nested = others.Where(o => o.Length > dir.Length && o.StartsWith(dir.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase))
            .Select(o => o + sep).ToList();
        try {
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                string name = f.Substring(dir.Length).TrimStart(sep);
                // Files lying directly in dir are skipped, as are files under nested data folders:
                // with dir C:\g\data and C:\g\data\mods among others, C:\g\data\mods\x\a.dds is
                // left out while C:\g\data\textures\a.dds is kept as textures\a.dds.
                if (name.IndexOf(sep) < 0 || nested.Any(i => f.StartsWith(i, StringComparison.OrdinalIgnoreCase))) continue;
                d[name] = f;
            }
        } catch (Exception) { }
        return d;
    }

    static readonly string[] Plugins = { ".esp", ".esm", ".omwaddon", ".omwscripts" };

    // Полный отчёт о том, что в каком порядке подключено и почему чего-то нет.
    public static List<string> Report(string userdata) {
        Pack.Load();
        var o = new List<string>();
        o.Add("MW-Online — проверка установки, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        o.Add("Папка: " + Launcher.root);
        string mp = Path.Combine(Launcher.root, "mod", "mp_build.yaml");
        if (File.Exists(mp)) o.Add("Сборка клиента: " + string.Join(" ", File.ReadAllLines(mp).Select(l => l.Trim())));
        o.Add("Комплект: " + (Launcher.OpenRelease ? "открытый выпуск (игру приносит игрок)" : "с игрой внутри (data\\Morrowind.esm)"));
        if (File.Exists(Pack.FilePath)) {
            o.Add("Файл сборки mw-pack.yaml: " + (Pack.Error == null
                ? "«" + (Pack.Name ?? "без имени") + "»" + (Pack.Game != null ? ", игра: " + Pack.Game : "") + (Pack.Graphics != null ? ", графика: " + Pack.Graphics + (File.Exists(Pack.Graphics) ? "" : " (НЕТ ФАЙЛА)") : "")
                : "НЕ ПРОЧИТАН — " + Pack.Error));
            if (Pack.Custom != null) foreach (string c in Pack.Custom) o.Add("  custom: " + c + (Directory.Exists(c) ? "" : " (НЕТ ПАПКИ)"));
        }
        o.Add("");

        List<string> dirs;
        string game = null;
        if (Launcher.OpenRelease) {
            o.Add("== Morrowind");
            o.AddRange(Game.Search(userdata, out game).Select(l => "  " + l));
            o.Add("  Улучшения из папки Morrowind: " + (Prefs.Replacers(userdata) ? "включены" : "выключены (mw-base)"));
            o.Add("");
            o.Add("== Дополнения (mod\\mp_requirements.txt)");
            var parts = Needs.Read();
            Needs.Check(parts, Launcher.DataDirs(game));
            foreach (var p in parts) {
                o.Add("  " + (p.Problems.Count == 0 ? "OK   " : "НЕТ  ") + p.Name);
                foreach (string x in p.Problems) o.Add("         " + x);
            }
            o.Add("");
            // Without a game, or with replacers on, data folders come from the game folder itself;
            // otherwise the mw-base copy is used in its place.
            dirs = Launcher.DataDirs(game == null || Prefs.Replacers(userdata) ? game : Path.Combine(userdata, "mw-base"));
        } else {
            var folders = new List<string> { Path.Combine(Launcher.root, "data"), Path.Combine(Launcher.root, "shaders"), Path.Combine(Launcher.root, "mod") };
            // Folders that do not exist are dropped here, so the later scans only see existing
            // ones.
            dirs = folders.Concat(Pack.CustomDirs()).Where(Directory.Exists).ToList();
        }
        o.Add("== Папки данных по порядку (позднее перекрывает раньшее)");
        var who = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string d in dirs) {
            var now = Loose(d, dirs);
            // Counts names already claimed by an earlier folder before recording this folder as
            // their owner: if data and mod both hold textures\a.dds, mod reports 1.
            int over = now.Keys.Count(who.ContainsKey);
            o.Add("  " + d);
            o.Add(string.Format("      россыпью {0} файлов, из них перекрывают раньшие: {1}", now.Count, over));
            foreach (var k in now) who[k.Key] = d;
        }

        o.Add("");
        o.Add("== Найдено, но не загрузится");
        var allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string content = Path.Combine(Launcher.root, "mod", "mp_content.txt");
        if (File.Exists(content)) foreach (string l in File.ReadAllLines(content)) {
            // The # test runs on the untrimmed line, so only lines whose very first character is #
            // are treated as comments.
            string s = l.Trim(); if (l.StartsWith("#") || s == "") continue; allow.Add(s);
        }
        int lost = 0;
        var roots = new List<string>();
        string engineDir = Path.Combine(Launcher.root, "engine");
        // папки движка не проверяются
        foreach (string d in dirs.Concat(game == null ? new string[0] : new[] { game })
            .Where(d => !d.StartsWith(engineDir, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase)) {
            roots.Add(d);
        }
        // Only files directly in each root are checked, and a plugin counts as lost when its file
        // name is missing from the allow list.
        foreach (string dir in roots) foreach (string f in Directory.GetFiles(dir))
            if (Plugins.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)) && !allow.Contains(Path.GetFileName(f))) {
                o.Add("  " + f + " — не в списке загрузки сервера");
                lost++;
            }
        // строки, помеченные в openmw.cfg как пропущенные
        string file = Path.Combine(userdata, "openmw.cfg");
        if (File.Exists(file)) foreach (string l in File.ReadAllLines(file)) {
            if (!l.StartsWith("# пропущено: ")) continue;
            // Cutting 13 characters drops the marker prefix and leaves the rest of the line.
            o.Add("  " + l.Substring(13));
            lost++;
        }
        if (lost == 0) o.Add("  ничего");
        o.Add("");
        o.Add("Плагины (.esp и прочие) грузятся только из списка сервера; Lua-моды — только из белого списка mod\\mp_client_mods.txt.");
        return o;
    }
}
