/*
 * Locates an installed copy of the game and checks that its data folder holds the required master
 * files with the expected CRC-32 sums, their archives and the loose translation files. Game.Search
 * builds an ordered list of candidate folders (a path from the pack file or one saved in the user
 * data folder, then registry entries, Steam libraries and Program Files) and checks each distinct
 * data folder with Problems until one passes. Checksums are cached in the user data folder, so a
 * master file is not rehashed while its path, size and write time stay the same. Needs reads the
 * required parts from a requirements file, and Check compares their file sizes. NeedForm shows
 * both results with download links and closes with Retry so the caller can check again. Pack and
 * Prefs read small settings files; Pack loads only once, and its values steer Search and
 * CustomDirs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Finds the game folder and checks it; the messages it returns are in Russian and go straight into
/// NeedForm.
/// </summary>
internal static class Game
{
    /// <summary>
    /// Shown under the search report in NeedForm when no usable installation was found.
    /// </summary>
    public const string Need = "Нужна русская Morrowind: издание 1С («Morrowind: Золотое издание» и т. п.) или английская (Steam, GOG) с русификатором 1С. Нужны Morrowind, Tribunal и Bloodmoon.";
    /// <summary>
    /// Each entry is a file name and its expected CRC-32 as eight uppercase hex digits, the same
    /// "X8" form that Crc32 returns, so a plain string comparison works.
    /// </summary>
    public static readonly string[][] Masters = {
        new[] { "Morrowind.esm", "34282D67" },
        new[] { "Tribunal.esm", "211329EF" },
        new[] { "Bloodmoon.esm", "9EB62F26" },
    };
    /// <summary>
    /// Only the presence of the archives is checked, not their contents.
    /// </summary>
    private static readonly string[] Archives = { "Morrowind.bsa", "Tribunal.bsa", "Bloodmoon.bsa" };
    /// <summary>
    /// Each master stem is combined with every extension, so Tribunal.esm needs Tribunal.cel,
    /// Tribunal.top and Tribunal.mrk next to it.
    /// </summary>
    private static readonly string[] Translation = { ".cel", ".top", ".mrk" };
    /// <summary>
    /// Filled on the first Crc32 call and reused after that.
    /// </summary>
    private static uint[] crcTable;

    // Папка Data Files, if dir - папка Morrowind или сама Data Files.
    public static string DataFilesOf(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return null;
        // Путь может прийти в кавычках — они снимаются.
        try
        {
            // Whitespace is trimmed before the quotes, so an input like ' "C:\Games\X" ' still
            // resolves.
            dir = dir.Trim().Trim('"');
            // Accepts either the data folder itself or the folder one level above it; invalid path
            // characters throw inside Path.Combine and end up as null through the catch.
            if (File.Exists(Path.Combine(dir, "Morrowind.esm"))) return dir;
            string sub = Path.Combine(dir, "Data Files");
            return File.Exists(Path.Combine(sub, "Morrowind.esm")) ? sub : null;
        }
        catch { return null; }
    }

    private static string RegValue(RegistryKey hive, string key, string name)
    {
        // Yields null when the key is absent or when the value is not a string, such as a DWORD.
        try { using (var k = hive.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as string; }
        catch { return null; }
    }

    /// <summary>
    /// The order matters, because Search stops at the first folder that passes; nulls are filtered
    /// out here, while duplicates are left for Search to skip.
    /// </summary>
    public static List<string> Candidates()
    {
        var found = new List<string>();
        // Two hives times two roots times three keys makes twelve lookups, with the WOW6432Node
        // view tried before the plain one in each hive.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var root in new[] { @"SOFTWARE\WOW6432Node\", @"SOFTWARE\" })
            {
                found.Add(RegValue(hive, root + @"Bethesda Softworks\Morrowind", "Installed Path"));
                found.Add(RegValue(hive, root + @"GOG.com\Games\1435828767", "path"));
                found.Add(RegValue(hive, root + @"Microsoft\Windows\CurrentVersion\Uninstall\Steam App 22320", "InstallLocation"));
            }
        }
        // Steam's current location from the registry (plus the libraryfolders.vdf
        // next to it for games on other drives).
        foreach (string steamLib in SteamLibraries()) found.Add(SteamGame(steamLib));
        // Both environment variables may point to the same folder on 32-bit systems; the duplicate
        // is harmless because Search deduplicates by full path.
        foreach (string env in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") })
            if (!string.IsNullOrEmpty(env)) found.Add(Path.Combine(env, @"Bethesda Softworks\Morrowind"));
        return found.Where(p => !string.IsNullOrEmpty(p)).ToList();
    }

    // The libraries found on the system — the registry path plus
    // libraryfolders.vdf, where games installed on other drives are listed.
    public static List<string> SteamLibraries()
    {
        var libraries = new List<string>();
        // The per-user SteamPath comes first; the machine-wide InstallPath is the fallback.
        string steam = RegValue(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath")
                    ?? RegValue(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        if (string.IsNullOrEmpty(steam)) return libraries;
        // SteamPath is stored with forward slashes, so they are converted before the path is
        // combined or compared.
        steam = steam.Replace('/', Path.DirectorySeparatorChar);
        libraries.Add(steam);
        try
        {
            string vdf = Path.Combine(steam, @"steamapps\libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        }
        catch { }
        return libraries;
    }

    // Where the app manifest says the game lives (it may be moved from the
    // standard common-folder name).
    private static string SteamGame(string lib)
    {
        // A path is always returned, even when nothing is installed there; DataFilesOf rejects it
        // later.
        string steamapps = Path.Combine(lib, "steamapps");
        string folder = "Morrowind";
        try
        {
            string mf = Path.Combine(steamapps, "appmanifest_22320.acf");
            if (File.Exists(mf))
            {
                var m = Regex.Match(File.ReadAllText(mf), "\"installdir\"\\s+\"([^\"]+)\"");
                // The manifest's installdir overrides the default folder name inside
                // steamapps\common.
                if (m.Success) folder = m.Groups[1].Value;
            }
        }
        catch { }
        return Path.Combine(steamapps, "common", folder);
    }

    // CRC-32 файла, шестнадцатеричной строкой.
    public static string Crc32(string file)
    {
        // Each table entry is the CRC of a single byte value, so the main loop below handles one
        // byte per lookup.
        if (crcTable == null)
        {
            crcTable = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                crcTable[i] = crc;
            }
        }
        // The register starts at all ones and is inverted at the end; an empty file therefore
        // gives 00000000.
        uint value = 0xFFFFFFFFu;
        // The file is read in 1 MiB chunks, so large master files are never held in memory whole.
        byte[] buf = new byte[1 << 20];
        using (var fs = File.OpenRead(file))
        {
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) value = crcTable[(value ^ buf[i]) & 0xFF] ^ (value >> 8);
        }
        return (value ^ 0xFFFFFFFFu).ToString("X8");
    }

    // The checksum is remembered per file path, size and modification time,
    // so the large master files are hashed only when they change.
    private static string CachedCrc(string file, string userdata)
    {
        string marks = Path.Combine(userdata, "game-check.txt");
        var fi = new FileInfo(file);
        // The key joins the lowercased full path, the byte length and the write-time ticks with
        // '|'; any change to the size or the write time produces a new key and forces a rehash.
        string key = fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        var lines = new List<string>();
        try { if (File.Exists(marks)) lines = File.ReadAllLines(marks).ToList(); }
        catch (Exception) { }
        foreach (string line in lines)
            if (line.StartsWith(key + "|")) return line.Substring(key.Length + 1);
        string sum = Crc32(file);
        // Older entries for the same path are dropped, so the cache keeps at most one line per
        // file.
        lines.RemoveAll(l => l.StartsWith(fi.FullName.ToLowerInvariant() + "|"));
        lines.Add(key + "|" + sum);
        // A failed write is ignored; the sum is still returned, and the next call simply hashes
        // the file again.
        try { File.WriteAllLines(marks, lines, new System.Text.UTF8Encoding(false)); }
        catch (Exception) { }
        return sum;
    }

    /// <summary>
    /// Returns an empty list when the folder is fully usable; otherwise it returns one message per
    /// missing or wrong item.
    /// </summary>
    public static List<string> Problems(string dataFiles, string userdata)
    {
        var issues = new List<string>();
        foreach (string[] master in Masters)
        {
            string file = Path.Combine(dataFiles, master[0]);
            // A missing master is reported once, and its checksum step is skipped.
            if (!File.Exists(file)) { issues.Add("нет " + master[0]); continue; }
            try
            {
                string sum = CachedCrc(file, userdata);
                if (sum != master[1]) issues.Add(master[0] + " — не издание 1С (сумма " + sum + ", нужна " + master[1] + ")");
            }
            catch (Exception e) { issues.Add(master[0] + " не читается: " + e.Message); }
        }
        foreach (string bsa in Archives)
            if (!File.Exists(Path.Combine(dataFiles, bsa))) issues.Add("нет " + bsa);
        // Русификатор 1С раскладывается loose-файлами рядом с esm — по одному кусочку
        // разным файлам нельзя: одни строки будут по-русски, другие по-английски.
        foreach (string[] master in Masters)
        {
            // For example "Bloodmoon.esm" gives the stem "Bloodmoon", which is then checked with
            // every translation extension.
            string stem = Path.GetFileNameWithoutExtension(master[0]);
            var missing = Translation.Where(ext => !File.Exists(Path.Combine(dataFiles, stem + ext)))
                                     .Select(ext => stem + ext).ToList();
            // All missing translation files of one master go into a single message.
            if (missing.Count > 0) issues.Add("нет перевода 1С: " + string.Join(", ", missing));
        }
        return issues;
    }

    private static string SavedFile(string userdata) { return Path.Combine(userdata, "game-path.txt"); }

    private static string Saved(string userdata)
    {
        // Any read failure counts as no saved path.
        try { return File.Exists(SavedFile(userdata)) ? File.ReadAllText(SavedFile(userdata)).Trim() : null; } catch (Exception) { return null; }
    }

    public static void Save(string userdata, string dir)
    {
        // Written as UTF-8 without a BOM; failures are ignored, so the path is simply not
        // remembered.
        try { File.WriteAllText(SavedFile(userdata), dir, new System.Text.UTF8Encoding(false)); } catch (Exception) { }
    }

    // Без диалогов: пробует папку из pack-файла или сохранённую, потом (если
    // pack-файл её не задал) найденные в реестре и Steam — и возвращает отчёт
    // по каждой установке. found — первая годная установка.
    public static List<string> Search(string userdata, out string found)
    {
        found = null;
        var problems = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        // Load does nothing after its first call, so Pack.Game is final here.
        Pack.Load();
        // A game path from the pack file takes precedence over the path saved earlier.
        string kept = Pack.Game ?? Saved(userdata);
        if (!string.IsNullOrEmpty(kept))
        {
            order.Add(kept);
            // A bad kept path is reported, but it still stays in the order; DataFilesOf returns
            // null for it in the loop, so it is skipped there.
            if (DataFilesOf(kept) == null)
                problems.Add(kept + " — нет Morrowind.esm ни в самой папке, ни в Data Files");
        }
        // A path from the pack file wins; otherwise the search runs.
        if (Pack.Game == null) order.AddRange(Candidates());
        foreach (string dir in order)
        {
            string dataFiles = DataFilesOf(dir);
            // Deduplication uses the full data folder path, case-insensitively, so an installation
            // found through both the registry and Steam is checked only once.
            if (dataFiles == null || !seen.Add(Path.GetFullPath(dataFiles))) continue;
            var issues = Problems(dataFiles, userdata);
            // The search stops at the first folder that passes; the report then ends with that
            // folder marked as usable.
            if (issues.Count == 0) { found = dataFiles; problems.Add(dataFiles + " — годится"); return problems; }
            problems.Add(dataFiles + " — " + string.Join("; ", issues));
        }
        // Reached only when there was no kept path and no candidate held the master file.
        if (problems.Count == 0) problems.Add("Morrowind не найден ни в реестре, ни в библиотеках Steam.");
        return problems;
    }
}

// Окно «чего не хватает»: по строке на каждую часть, со ссылками на загрузку.
internal class NeedForm : Form
{
    /// <summary>
    /// Client width, and also the wrap limit for labels and links.
    /// </summary>
    private const int W = 600;
    /// <summary>
    /// Set only when the user picks a folder; the form then closes with Retry, and the caller can
    /// read the choice from here.
    /// </summary>
    public string Chosen;

    private int AddText(string text, int x, int y, Font font, Color color)
    {
        var l = new Label { Text = text, Left = x, Top = y, AutoSize = true,
                            MaximumSize = new Size(W - x, 0), ForeColor = color };
        if (font != null) l.Font = font;
        Controls.Add(l);
        // Returns the next free y: the label's top plus its wrapped height at the available width.
        return y + l.GetPreferredSize(new Size(W - x, 0)).Height;
    }

    private int AddRow(bool ok, string name, string detail, int y)
    {
        // The mark sits at x 16, while the name and the detail are indented to x 40 below it.
        Controls.Add(new Label { Text = ok ? "✔" : "✖", Left = 16, Top = y, AutoSize = true,
                                 ForeColor = ok ? Color.SeaGreen : Color.Firebrick,
                                 Font = new Font(Font.FontFamily, 11, FontStyle.Bold) });
        y = AddText(name, 40, y + 2, new Font(Font, FontStyle.Bold), SystemColors.ControlText);
        if (!string.IsNullOrEmpty(detail)) y = AddText(detail, 40, y + 2, null,
            ok ? SystemColors.GrayText : SystemColors.ControlText);
        return y;
    }

    public NeedForm(string gameData, List<string> report, List<Needs.Part> parts)
    {
        Text = "MW-Online — чего не хватает";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        int y = 14;
        y = AddText("Чего не хватает для игры", 16, y,
                    new Font(Font.FontFamily, 12, FontStyle.Bold), SystemColors.ControlText) + 6;
        y = AddText("Игру и дополнения к ней вы ставите сами — мы раздаём только сетевую часть. " +
                    "Положите недостающее и нажмите «Проверить снова».", 16, y, null, SystemColors.ControlText) + 14;

        // With no usable folder, the detail shows each line of the search report followed by the
        // Need text.
        string morrowind = gameData != null ? gameData : string.Join("\n", report) + "\n" + Game.Need;
        y = AddRow(gameData != null, "Morrowind с Tribunal и Bloodmoon (издание 1С)", morrowind, y) + 4;
        var pick = new Button { Text = gameData != null ? "Другая папка…" : "Указать папку…",
                                AutoSize = true, Width = 150, Height = 28, Left = 40, Top = y };
        pick.Click += (s, e) =>
        {
            using (var f = new FolderBrowserDialog
            {
                Description = "Папка Morrowind (где Morrowind.exe) или её Data Files",
                ShowNewFolderButton = false
            })
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    Chosen = f.SelectedPath;
                    // Setting DialogResult closes the modal form with the same result as the
                    // "check again" button.
                    DialogResult = DialogResult.Retry;
                }
        };
        Controls.Add(pick); y += 40;

        string tamriel = Path.Combine(Launcher.root, "tamriel");
        foreach (Needs.Part part in parts)
        {
            bool ok = part.Problems.Count == 0;
            // A part is fine when Check left no problems; otherwise its problems are listed one
            // per line.
            y = AddRow(ok, part.Name, ok ? "на месте" : string.Join("\n", part.Problems) + "\nКуда положить: папка tamriel", y) + 2;
            if (!ok)
            {
                int lx = 40;
                foreach (var link in part.Links)
                {
                    var l = new LinkLabel { Text = link.Key, AutoSize = true, Left = lx, Top = y };
                    // Each handler captures the URL of its own link.
                    string url = link.Value;
                    l.LinkClicked += (s, e) => Needs.Open(url);
                    Controls.Add(l);
                    int w = l.GetPreferredSize(Size.Empty).Width;
                    if (lx + w > W && lx > 40) { lx = 40; y += 22; l.Left = lx; l.Top = y; }
                    lx += w + 16;
                }
                // Moves below the last line of links.
                if (part.Links.Count > 0) y += 22;
            }
            y += 10;
        }
        // The site link appears only after Read found a site line.
        if (Needs.Site != "")
        {
            var site = new LinkLabel { Text = "Все ссылки и инструкция — на сайте игры", AutoSize = true, Left = 16, Top = y };
            site.LinkClicked += (s, e) => Needs.Open(Needs.Site);
            Controls.Add(site); y += 28;
        }
        y += 6;
        var open = new Button { Text = "Открыть папку tamriel", Left = 16, Top = y, Width = 180, Height = 30 };
        open.Click += (s, e) =>
        {
            // The folder is created first so that there is always something to open.
            try { Directory.CreateDirectory(tamriel); } catch (Exception) { }
            Needs.Open(tamriel);
        };
        var again = new Button { Text = "Проверить снова", DialogResult = DialogResult.Retry, Left = 314, Top = y, Width = 150, Height = 30 };
        var close = new Button { Text = "Закрыть", DialogResult = DialogResult.Cancel, Left = 474, Top = y, Width = 110, Height = 30 };
        Controls.AddRange(new Control[] { open, again, close });
        AcceptButton = again; CancelButton = close; ActiveControl = again;
        // The height follows the last row of content plus the button strip.
        ClientSize = new Size(W, y + 44);
    }
}

// mw-online.cfg в папке пользовательских данных: ключ = значение.
internal static class Prefs
{
    private static string FilePath(string userdata) { return Path.Combine(userdata, "mw-online.cfg"); }

    /// <summary>
    /// The first line whose trimmed key matches exactly (case-sensitive) wins; lines with no '=' or
    /// with '=' at the start are ignored, so "replacers = false" gives "false".
    /// </summary>
    public static string Get(string userdata, string key, string def)
    {
        try
        {
            if (File.Exists(FilePath(userdata)))
                foreach (string raw in File.ReadAllLines(FilePath(userdata)))
                {
                    int i = raw.IndexOf('=');
                    if (i > 0 && raw.Substring(0, i).Trim() == key) return raw.Substring(i + 1).Trim();
                }
        }
        catch (Exception) { }
        return def;
    }

    /// <summary>
    /// Every earlier line for the key is removed and the new value is appended at the end; other
    /// lines, comments included, keep their order.
    /// </summary>
    public static void Set(string userdata, string key, string value)
    {
        var lines = new List<string>();
        try { if (File.Exists(FilePath(userdata))) lines = File.ReadAllLines(FilePath(userdata)).ToList(); } catch (Exception) { }
        lines.RemoveAll(l => { int i = l.IndexOf('=');
                               return i > 0 && l.Substring(0, i).Trim() == key; });
        // A file that was new or empty gets a header comment line first.
        if (lines.Count == 0) lines.Add("# Настройки MW-Online.exe (окно графики: Shift при запуске)");
        lines.Add(key + " = " + value);
        try { File.WriteAllLines(FilePath(userdata), lines, new System.Text.UTF8Encoding(false)); } catch (Exception) { }
    }

    /// <summary>
    /// Only the exact value "false" turns replacers off; a missing file or key means on.
    /// </summary>
    public static bool Replacers(string userdata) { return Get(userdata, "replacers", "true") != "false"; }
}

// Ссылки для окна «чего не хватает» и проверка нужных файлов.
internal static class Needs
{
    // Needed parts, from mod\mp_requirements.txt: 'need' lines,
    // plus one link — 'site' — to the full install instructions.
    public class Part
    {
        /// <summary>
        /// Name shown in NeedForm.
        /// </summary>
        public string Name;
        /// <summary>
        /// Each pair holds a file name relative to a searched folder and its expected size in
        /// bytes.
        /// </summary>
        public List<KeyValuePair<string, long>> Files = new List<KeyValuePair<string, long>>();
        /// <summary>
        /// Each pair holds a link caption and the link target.
        /// </summary>
        public List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Filled by Check; an empty list means the part is in place.
        /// </summary>
        public List<string> Problems = new List<string>();
    }
    /// <summary>
    /// Lines use '|' fields: "site|target" sets Site, and
    /// "need|Name|file:size,file:size|Caption=target;Caption=target" adds a part; all other lines
    /// are skipped.
    /// </summary>
    public static List<Part> Read()
    {
        var parts = new List<Part>();
        string file = Path.Combine(Launcher.root, "mod", "mp_requirements.txt");
        if (!File.Exists(file)) return parts;
        foreach (string raw in File.ReadAllLines(file))
        {
            string[] f = raw.Trim().Split('|');
            if (f.Length >= 2 && f[0] == "site") Site = f[1].Trim();
            if (f.Length < 3 || f[0] != "need") continue;
            var p = new Part { Name = f[1].Trim() };
            foreach (string ent in f[2].Split(','))
            {
                // The last colon separates the size, so a name that contains a colon keeps it;
                // entries without a valid size are dropped.
                int colon = ent.LastIndexOf(':');
                long size;
                if (colon > 0 && long.TryParse(ent.Substring(colon + 1), out size))
                    p.Files.Add(new KeyValuePair<string, long>(ent.Substring(0, colon).Trim(), size));
            }
            if (f.Length > 3)
                foreach (string ent in f[3].Split(';'))
                {
                    // Split at the first '=', so a link target may itself contain '='.
                    int eq = ent.IndexOf('=');
                    if (eq > 0) p.Links.Add(new KeyValuePair<string, string>(ent.Substring(0, eq).Trim(), ent.Substring(eq + 1).Trim()));
                }
            parts.Add(p);
        }
        return parts;
    }

    /// <summary>
    /// Later folders in dirs take precedence, because each file is looked up from the last folder
    /// to the first.
    /// </summary>
    public static void Check(List<Part> parts, List<string> dirs)
    {
        foreach (Part p in parts)
        {
            // Problems are cleared first so that the same parts can be checked again after a
            // retry.
            p.Problems.Clear();
            var missing = new List<string>();
            foreach (var file in p.Files)
            {
                string path = null;
                for (int i = dirs.Count - 1; i >= 0 && path == null; i--)
                {
                    string t = Path.Combine(dirs[i], file.Key);
                    if (File.Exists(t)) path = t;
                }
                if (path == null) { missing.Add(file.Key); continue; }
                long size = new FileInfo(path).Length;
                // Only the size is compared, so for example a 1000-byte file where 1200 is
                // required is reported with both numbers and its path.
                if (size != file.Value) p.Problems.Add(file.Key + " другой версии (" + size + " байт, нужно " + file.Value + "): " + path);
            }
            // The summary goes first: "not installed" when every file is missing, otherwise the
            // list of missing names.
            if (missing.Count == p.Files.Count) p.Problems.Insert(0, "не установлено");
            else if (missing.Count > 0) p.Problems.Insert(0, "нет " + string.Join(", ", missing));
        }
    }
    /// <summary>
    /// Stays empty until Read meets a site line.
    /// </summary>
    public static string Site = "";

    public static void Open(string target)
    {
        // a link or a folder — shell opens both
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}

// Настройки сборки из mw-pack.yaml в папке клиента.
internal static class Pack
{
    /// <summary>
    /// Name is kept as written in the file; Game and Graphics are resolved through Full.
    /// </summary>
    public static string Name, Game, Graphics;        // Game, Graphics — полные пути
    public static List<string> Custom;                // null — по умолчанию папка custom клиента
    /// <summary>
    /// Set before reading, so a missing or broken file is not read again.
    /// </summary>
    public static bool Loaded;
    public static string Error;                       // из-за чего pack-файл не пригодился

    public static string FilePath { get { return Path.Combine(Launcher.root, "mw-pack.yaml"); } }

    // Значение в условном yaml-е: снимаются кавычки и хвостовой комментарий.
    private static string Unquote(string s)
    {
        s = s.Trim();
        if (s.Length > 0 && (s[0] == '"' || s[0] == '\''))
        {
            // A quoted value ends at the next matching quote, so "'C:/Games' # note" gives
            // C:/Games.
            int j = s.IndexOf(s[0], 1);
            return j > 0 ? s.Substring(1, j - 1) : s.Substring(1);
        }
        // An unquoted value is cut at " #", so "Pack # note" gives Pack, while a '#' without a
        // space before it stays in the value.
        int hash = s.IndexOf(" #");
        return (hash >= 0 ? s.Substring(0, hash) : s).Trim();
    }

    // Путь из mw-pack.yaml — относительно папки клиента.
    private static string Full(string p)
    {
        // Forward slashes become backslashes; a relative path is resolved against Launcher.root,
        // and an absolute one stays as it is because Path.Combine keeps a rooted second part.
        return Path.GetFullPath(Path.Combine(Launcher.root, p.Replace('/', '\\')));
    }

    public static void Load()
    {
        if (Loaded) return;
        Loaded = true;
        if (!File.Exists(FilePath)) return;
        try
        {
            string section = null;
            foreach (string raw in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
            {
                // Strips the BOM that can start the first line.
                string line = raw.TrimEnd().TrimStart('\uFEFF');
                if (line.Trim() == "" || line.TrimStart().StartsWith("#")) continue;
                // List items only count under a "custom:" key; under any other key they are
                // ignored.
                if (line.TrimStart().StartsWith("- "))
                {
                    if (section == "custom") Custom.Add(Full(Unquote(line.TrimStart().Substring(2))));
                    continue;
                }
                // The key ends at the first colon, so "game: C:/Games" gives key game and value
                // C:/Games.
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string key = line.Substring(0, colon).Trim(), val = Unquote(line.Substring(colon + 1));
                // Any key line ends the custom list section.
                section = null;
                     // An empty game or graphics value leaves the field null, so Search still runs
                     // its own search.
                     if (key == "name") Name = val;
                else if (key == "game" && val != "") Game = Full(val);
                else if (key == "graphics" && val != "") Graphics = Full(val);
                else if (key == "custom") { Custom = new List<string>(); section = "custom"; }
            }
        }
        catch (Exception e) { Error = e.Message; }
    }

    // Where mods are found: by default the custom folder of the client.
    public static List<string> CustomDirs()
    {
        Load();
        // A custom key with no items yields an empty list, and then no folders at all, not the
        // default one.
        var dirs = Custom ?? new List<string> { Path.Combine(Launcher.root, "custom") };
        // Folders that do not exist are left out.
        return dirs.Where(Directory.Exists).ToList();
    }
}
