/*
 * Launches the game: parses launcher flags, either writes a diagnostic or game-search report and
 * exits, hands off to the updater form when bin\mw-update.exe exists, or goes straight to
 * StartGame. StartGame prepares the userdata folder, locates the game data (asking the player
 * until every required part is present), runs one-time fixes to the player's input and settings
 * files, and picks graphics settings. It then builds the openmw.cfg data/archive/content block
 * from DataDirs, OpenConfig and UserMods and starts openmw.exe. The static root, gameArgs,
 * askGraphics and gameData fields carry state from Main into StartGame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Linq;

static class Launcher
{
    // Блок, который лаунчер дописывает в openmw.cfg игрока: папки и моды.
    // Пишется между двумя метками, всё прочее в файле не трогается.
    const string ModsBegin = "# MW-Online: пишет MW-Online.exe, руками не править";
    /// <summary>
    /// Older form of the begin marker; it is still recognised, so blocks written with it are
    /// removed and rewritten under ModsBegin.
    /// </summary>
    const string ModsBeginOld = "# MW-Online: моды игрока из custom (пишет MW-Online.exe, руками не править)";
    const string ModsEnd = "# MW-Online: конец";
    /// <summary>
    /// FindFiles depth for custom folders: 3 means the folder itself plus three levels of
    /// subfolders.
    /// </summary>
    const int ModsDepth = 3;

    /// <summary>
    /// A data folder containing a file with this name is moved to the end of the tamriel list by
    /// TamrielDirs.
    /// </summary>
    public const string TranslationMark = "MW-Online-translation.txt";

    /// <summary>
    /// Set from Shift or --graphics in Main; it forces the graphics dialog even when settings.cfg
    /// already exists.
    /// </summary>
    static bool askGraphics = false;
    public static string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Command-line arguments left after the launcher's own flags are removed; StartGame passes
    /// them on to openmw.exe.
    /// </summary>
    static string[] gameArgs = new string[0];
    /// <summary>
    /// Folder names that mark a data folder in IsDataDir; TamrielDirs skips them as candidates so
    /// asset folders are never listed as data folders.
    /// </summary>
    static readonly string[] AssetDirs = { "meshes", "textures", "icons", "bookart", "sound", "music", "fonts", "splash", "video", "scripts" };
    /// <summary>
    /// Assigned in StartGame once the game search succeeds; when data\Morrowind.esm exists that
    /// search is skipped and this is not assigned there.
    /// </summary>
    public static string gameData;

    /// <summary>
    /// True when the client ships without data\Morrowind.esm, which is the same probe StartGame
    /// uses to decide whether to search for the player's game.
    /// </summary>
    public static bool OpenRelease
    {
        get { return !File.Exists(Path.Combine(root, "data", "Morrowind.esm")); }
    }

    /// <summary>
    /// The flags are checked in order, --check first, then --find-game, then the updater; each of
    /// the first two writes its file into userdata and returns without starting the game.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        askGraphics = (Control.ModifierKeys & Keys.Shift) != 0 || args.Contains("--graphics");
        // Launcher flags are removed so openmw.exe never receives them; other arguments are kept
        // in their order.
        gameArgs = args.Where(a => a != "--graphics" && a != "--find-game" && a != "--check").ToArray();
        Application.EnableVisualStyles();

        if (args.Contains("--check"))
        {
            string userdata = Path.Combine(root, "userdata");
            Directory.CreateDirectory(userdata);
            string report = Path.Combine(userdata, "check.txt");
            // The report is written with a UTF-8 byte-order mark; opening it via the shell is best
            // effort and failures are ignored.
            File.WriteAllLines(report, Check.Report(userdata), new UTF8Encoding(true));
            try { Process.Start(new ProcessStartInfo(report) { UseShellExecute = true }); } catch { }
            return;
        }

        if (args.Contains("--find-game"))
        {
            string userdata = Path.Combine(root, "userdata");
            Directory.CreateDirectory(userdata);
            string found;
            var log = Game.Search(userdata, out found);
            // The first line of the log holds the result: "OK" plus the found path, or the failure
            // word when nothing was found.
            log.Insert(0, found != null ? "OK " + found : "НЕТ");
            File.WriteAllLines(Path.Combine(userdata, "game-search.log"), log, new UTF8Encoding(false));
            return;
        }

        string updater = Path.Combine(root, "bin", "mw-update.exe");
        // Without the updater the game starts directly; otherwise UpdateForm takes over.
        if (!File.Exists(updater)) { StartGame(); return; }

        Application.Run(new UpdateForm(updater));
    }

    // Один раз меняет местами клавиши действий 9 и 11 (коды 44 и 8)
    // в файле управления игрока.
    static void SwapActivateJump(string userdata)
    {
        string cfg = Path.Combine(userdata, "input_v3.xml");
        string mark = Path.Combine(userdata, ".keys-e-space");
        // The marker makes this run once. It is written even when input_v3.xml is missing or the
        // bindings differ, so no later swap is tried. An exception skips the marker, so the next
        // launch tries again.
        if (File.Exists(mark)) return;
        try
        {
            if (File.Exists(cfg))
            {
                string xml = File.ReadAllText(cfg);
                Regex activate = new Regex("(<Control name=\"9\"[^>]*>\\s*<KeyBinder key=\")44(\")");
                Regex jump = new Regex("(<Control name=\"11\"[^>]*>\\s*<KeyBinder key=\")8(\")");
                // Both bindings must match before anything is replaced; if only one matches, the
                // file is left as it is.
                if (activate.IsMatch(xml) && jump.IsMatch(xml))
                {
                    xml = activate.Replace(xml, "${1}8${2}");
                    xml = jump.Replace(xml, "${1}44${2}");
                    File.WriteAllText(cfg, xml);
                }
            }
            File.WriteAllText(mark, "");
        }
        catch { }
    }

    /// <summary>
    /// Collects files ending in ext, case-insensitively, from dir and up to depth levels of
    /// subfolders; depth 0 checks dir only.
    /// </summary>
    static void FindFiles(string dir, string ext, int depth, List<string> found)
    {
        foreach (string s in Directory.GetFiles(dir))
            if (s.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) found.Add(s);
        if (depth <= 0) return;
        foreach (string sub in Directory.GetDirectories(dir))
            FindFiles(sub, ext, depth - 1, found);
    }

    /// <summary>
    /// Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
    /// </summary>
    static string Hex(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Единая сумма файлов мода (.lua и .omwscripts под dir): для каждого файла строка "относительный_путь сумма_файла\n",
    /// где сумма — SHA-256 файла (в нижнем регистре, 64 знака); строки сортируются по байтам UTF-8, из их склейки считается SHA-256.
    /// </summary>
    public static string ModHash(string dir)
    {
        // One SHA256 instance hashes each file and then the joined lines. Folder enumeration order
        // does not affect the result because the lines are sorted first.
        using (var sha = SHA256.Create())
        {
            var lines = new List<byte[]>();
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (!f.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) &&
                    !f.EndsWith(".omwscripts", StringComparison.OrdinalIgnoreCase)) continue;
                // The path is relative to dir, with forward slashes and in lower case: for dir
                // C:\m, file C:\m\Scripts\A.lua becomes "scripts/a.lua".
                string rel = f.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/').ToLowerInvariant();
                string sum = Hex(sha.ComputeHash(File.ReadAllBytes(f)));
                lines.Add(Encoding.UTF8.GetBytes(rel + " " + sum + "\n"));
            }
            // Bytewise ordinal comparison; when one line is a prefix of the other, the shorter
            // line sorts first.
            lines.Sort((a, b) =>
            {
                for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                return a.Length.CompareTo(b.Length);
            });
            return Hex(sha.ComputeHash(lines.SelectMany(l => l).ToArray()));
        }
    }

    // строка mp_client_mods.txt: название | имя файла | сумма | ...
    static List<string[]> ReadModList(string root)
    {
        // The root parameter hides the static field. A missing list file gives an empty list, so
        // no custom mod is connected.
        var rows = new List<string[]>();
        string listPath = Path.Combine(root, "mod", "mp_client_mods.txt");
        if (!File.Exists(listPath)) return rows;
        foreach (string raw in File.ReadAllLines(listPath))
        {
            string line = raw.Trim();
            if (line == "" || line.StartsWith("#")) continue;
            var parts = line.Split('|').Select(p => p.Trim()).ToArray();
            // Rows with fewer than three fields are dropped, so row[1] (file name) and row[2]
            // (hash) always exist later.
            if (parts.Length >= 3) rows.Add(parts);
        }
        return rows;
    }

    /// <summary>
    /// Пишет в openmw.cfg игрока блок из head, модов из custom, что есть
    /// в белом списке с той же суммой, и tail.
    /// </summary>
    public static void UserMods(string root, string userdata, List<string> head, List<string> tail = null)
    {
        // head may be null, which StartGame passes when no game folder was set; the block then
        // holds only custom mods and tail.
        var lines = new List<string>(head ?? new List<string>());
        // Моды ищутся в папках custom на несколько уровней вглубь.
        var found = new List<string>();
        foreach (string dir in Pack.CustomDirs()) FindFiles(dir, ".omwscripts", ModsDepth, found);
        found.Sort(StringComparer.OrdinalIgnoreCase);
        var hashes = new Dictionary<string, string>();
        // Caches ModHash per .omwscripts path, so each mod folder is hashed at most once even when
        // several rows or the skip report need it.
        Func<string,string> hash = f =>
        {
            if (!hashes.ContainsKey(f)) hashes[f] = ModHash(Path.GetDirectoryName(f));
            return hashes[f];
        };
        var rows = ReadModList(root);
        var nameSet = new HashSet<string>(rows.Select(r => r[1]), StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are tried in list order. For each name, the first found file in sorted path order
        // whose folder hash matches any row with that name is connected.
        foreach (var row in rows)
        {
            if (taken.Contains(row[1])) continue;   // один мод — одна папка
            foreach (string f in found)
            {
                if (!string.Equals(Path.GetFileName(f), row[1], StringComparison.OrdinalIgnoreCase)) continue;
                string h = hash(f);
                // Duplicate rows with the same file name act as several allowed versions: a file
                // passes if its hash equals any of their sums.
                if (!rows.Any(x => string.Equals(x[1], row[1], StringComparison.OrdinalIgnoreCase) && x[2] == h)) continue;  // не тот файл
                taken.Add(row[1]);
                lines.Add("# " + row[0]);
                // Each & in the path is doubled, because openmw.cfg treats & as an escape
                // character inside quoted paths.
                lines.Add("data=\"" + Path.GetDirectoryName(f).Replace("&", "&&") + "\"");
                lines.Add("content=" + Path.GetFileName(f));
                break;
            }
        }
        // Найденные, но не подключённые моды отмечаются комментарием с причиной.
        foreach (string f in found)
        {
            string name = Path.GetFileName(f);
            string data = "data=\"" + Path.GetDirectoryName(f).Replace("&", "&&") + "\"";
            // Only the connected folder is silent; every other found file gets one "skipped"
            // comment: not whitelisted, name already taken, or wrong hash.
            if (taken.Contains(name) && lines.Any(l => l.StartsWith(data))) continue;
            if (!nameSet.Contains(name)) lines.Add("# пропущено: " + f + " — этого мода нет в белом списке");
            else if (taken.Contains(name)) lines.Add("# пропущено: " + f + " — этот мод уже подключён из другой папки");
            else lines.Add("# пропущено: " + f + " — не та версия (сумма " + hash(f) + ")");
        }
        // tail goes after the custom mods, so StartGame's mod folder line comes after the player's
        // mods.
        if (tail != null) lines.AddRange(tail);

        string cfg = Path.Combine(userdata, "openmw.cfg");
        var keep = new List<string>();
        if (File.Exists(cfg))
        {
            bool skipping = false;
            foreach (string line in File.ReadAllLines(cfg))
            {
                // Everything from a begin marker up to ModsEnd is dropped. If there is no ModsEnd,
                // every later line is dropped as well.
                if (line == ModsBegin || line == ModsBeginOld) { skipping = true; continue; }
                if (skipping) { if (line == ModsEnd) skipping = false; continue; }
                keep.Add(line);
            }
        }
        // The new block always goes at the end of the file; an empty block writes no markers at
        // all.
        if (lines.Count > 0)
        {
            keep.Add(ModsBegin);
            keep.AddRange(lines);
            keep.Add(ModsEnd);
        }
        // Если остались только пустые строки, файл удаляем.
        if (keep.All(l => l.Trim() == ""))
        {
            if (File.Exists(cfg)) File.Delete(cfg);
        }
        else File.WriteAllLines(cfg, keep, new UTF8Encoding(false));
    }

    // Папка данных: в ней есть плагин или архив либо папка ресурсов.
    static bool IsDataDir(string dir)
    {
        // A folder that cannot be read counts as not a data folder.
        try
        {
            if (Directory.GetFiles(dir)
                    .Any(f => f.EndsWith(".esm", StringComparison.OrdinalIgnoreCase) ||
                              f.EndsWith(".esp", StringComparison.OrdinalIgnoreCase) ||
                              f.EndsWith(".bsa", StringComparison.OrdinalIgnoreCase)))
                return true;
            // A folder also counts when a direct subfolder has an asset name such as textures or
            // meshes, in any letter case.
            return Directory.GetDirectories(dir)
                .Any(d => AssetDirs.Contains(Path.GetFileName(d).ToLowerInvariant()));
        }
        catch { return false; }
    }

    /// <summary>
    /// Папки из tamriel: сама папка и папки данных в ней до двух уровней вглубь.
    /// Папки с MW-Online-translation.txt идут последними.
    /// </summary>
    public static List<string> TamrielDirs()
    {
        // No tamriel folder gives an empty list. Otherwise tamriel itself comes first, even when
        // it holds no data.
        var dirs = new List<string>();
        string tamriel = Path.Combine(Launcher.root, "tamriel");
        if (!Directory.Exists(tamriel)) return dirs;
        dirs.Add(tamriel);
        var found = new List<string>();
        Action<string,int> walk = null;
        // A data folder is added and not searched further. Other folders are searched only while
        // depth > 1, so with 2 the children and grandchildren of tamriel are checked.
        walk = (dir, depth) =>
        {
            foreach (string d in Directory.GetDirectories(dir))
            {
                if (AssetDirs.Contains(Path.GetFileName(d).ToLowerInvariant())) continue;
                if (IsDataDir(d)) found.Add(d);
                else if (depth > 1) walk(d, depth - 1);
            }
        };
        walk(tamriel, 2);
        found.Sort(StringComparer.OrdinalIgnoreCase);
        dirs.AddRange(found);
        // Marked folders keep their order among themselves and move after all unmarked ones;
        // tamriel itself moves too if it holds the marker.
        var ours = dirs.Where(d => File.Exists(Path.Combine(d, TranslationMark))).ToList();
        dirs.RemoveAll(d => ours.Contains(d));
        dirs.AddRange(ours);
        return dirs;
    }

    /// <summary>
    /// Builds a quoted data= line, with &amp; doubled the same way UserMods does.
    /// </summary>
    static string DataLine(string dir)
    {
        return "data=\"" + dir.Replace("&", "&&") + "\"";
    }

    static string ModDir { get { return Path.Combine(root, "mod"); } }

    // Папки данных по порядку: ресурсы движка, игра (если задана), tamriel, custom
    // и папки клиента data, shaders, mod.
    public static List<string> DataDirs(string gameData)
    {
        // Order matters, since OpenMW lets later data folders override files from earlier ones.
        var dirs = new List<string>();
        dirs.Add(Path.Combine(root, "engine", "resources", "vfs-mw"));
        if (gameData != null) dirs.Add(gameData);
        dirs.AddRange(TamrielDirs());
        dirs.AddRange(Pack.CustomDirs());
        foreach (string d in new[] { "data", "shaders", "mod" })
        {
            string p = Path.Combine(root, d);
            if (Directory.Exists(p)) dirs.Add(p);
        }
        return dirs;
    }

    /// <summary>
    /// Builds the lines that replace the player's data, fallback-archive and content settings, and
    /// reports required plugins found in none of the data folders.
    /// </summary>
    public static List<string> OpenConfig(string gameData, out List<string> missing)
    {
        var dirs = DataDirs(gameData);
        var bsas = new List<string> { "Morrowind.bsa", "Tribunal.bsa", "Bloodmoon.bsa" };
        // Skip(2) leaves out the engine resources and the game folder, which StartGame always
        // supplies here. Each later folder adds its .bsa names in case-insensitive order, skipping
        // names already listed.
        foreach (string dir in dirs.Skip(2))
        {
            var extra = Directory.GetFiles(dir, "*.bsa").Select(f => Path.GetFileName(f)).ToList();
            extra.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string b in extra) if (!bsas.Contains(b, StringComparer.OrdinalIgnoreCase)) bsas.Add(b);
        }
        // Нужные плагины перечислены в mod\mp_content.txt; каждый должен найтись в одной из папок.
        var content = new List<string>();
        string reqPath = Path.Combine(root, "mod", "mp_content.txt");
        if (File.Exists(reqPath))
        {
            foreach (string raw in File.ReadAllLines(reqPath))
            {
                string line = raw.Trim();
                if (line != "" && !line.StartsWith("#")) content.Add(line);
            }
        }
        missing = new List<string>();
        // An empty or missing mp_content.txt is reported as the list file itself being missing,
        // which makes StartGame stop.
        if (content.Count == 0) missing.Add("mod\\mp_content.txt");
        foreach (string c in content)
            if (!dirs.Any(d => File.Exists(Path.Combine(d, c)))) missing.Add(c);
        // Блок заменяет папки, архивы и плагины из настроек игрока.
        var list = new List<string> { "# Игра игрока и наши папки (открытый выпуск)", "replace=data", "replace=fallback-archive", "replace=content" };
        // The mod folder is left out here; StartGame adds it as UserMods' tail so it follows the
        // player's custom mods.
        list.AddRange(dirs.Where(d => d != ModDir).Select(DataLine));
        list.AddRange(bsas.Select(b => "fallback-archive=" + b));
        list.AddRange(content.Select(c => "content=" + c));
        return list;
    }

    /// <summary>
    /// Один раз дописывает в settings.cfg игрока недостающие цвета тем (color topic) раздела GUI из настроек по умолчанию.
    /// </summary>
    static void AddTopicColors(string userdata)
    {
        string settings = Path.Combine(userdata, "settings.cfg");
        string mark = Path.Combine(userdata, ".topic-colors");
        string defaults = Path.Combine(root, "engine", "mp-defaults", "settings.cfg");
        // Runs only once, and only when both files exist. A missing settings.cfg, as on a first
        // run, leaves no marker, so this is tried again on a later launch.
        if (File.Exists(mark) || !File.Exists(settings) || !File.Exists(defaults)) return;
        try
        {
            GraphicsSettings.AddMissing(settings, defaults, "GUI", "color topic ");
            File.WriteAllText(mark, "");
        }
        catch { }
    }

    /// <summary>
    /// Returns false when the player cancels or an error is shown, and true once openmw.exe has
    /// started.
    /// </summary>
    public static bool StartGame()
    {
        string engine = Path.Combine(root, "engine");
        string openmw = Path.Combine(engine, "openmw.exe");
        try
        {
            if (!File.Exists(openmw))
                throw new Exception("Не найден engine\\openmw.exe рядом с MW-Online.exe. Распакуйте архив целиком.");

            // Недостающие файлы настроек по умолчанию копируются в папку игрока, кроме settings.cfg.
            string defaults = Path.Combine(engine, "mp-defaults");
            string userdata = Path.Combine(root, "userdata");
            Directory.CreateDirectory(userdata);
            if (Directory.Exists(defaults))
                foreach (string f in Directory.GetFiles(defaults))
                {
                    string dest = Path.Combine(userdata, Path.GetFileName(f));
                    // Existing files are never overwritten. settings.cfg is left out because the
                    // graphics steps below create it.
                    if (Path.GetFileName(f) != "settings.cfg" && !File.Exists(dest)) File.Copy(f, dest);
                }
            string probe = Path.Combine(root, "data", "Morrowind.esm");
            if (!File.Exists(probe))
            {
                // Repeats until a found game folder and every needed part has no problems; a
                // dialog choice is saved before the next pass searches again.
                while (true)
                {
                    string found;
                    var log = Game.Search(userdata, out found);
                    var needParts = Needs.Read();
                    Needs.Check(needParts, DataDirs(found));
                    // DataDirs(found) is checked even when found is null, so the dialog can list
                    // what is still missing.
                    if (found != null && needParts.All(p => p.Problems.Count == 0))
                    {
                        Game.Save(userdata, found);
                        gameData = found;
                        break;
                    }
                    using (var form = new NeedForm(found, log, needParts))
                    {
                        DialogResult choice = form.ShowDialog();
                        if (choice == DialogResult.Cancel || choice == DialogResult.None) return false;
                        if (form.Chosen != null) Game.Save(userdata, form.Chosen);
                    }
                }
            }
            SwapActivateJump(userdata);
            AddTopicColors(userdata);
            string settings = Path.Combine(userdata, "settings.cfg");
            Pack.Load();
            // есть свой начальный набор графики — ставим его молча
            if (!askGraphics && !File.Exists(settings) && Pack.Graphics != null && File.Exists(Pack.Graphics))
                GraphicsSettings.WriteFrom(settings, Pack.Graphics);
            // Shift or --graphics always shows the dialog. Otherwise it is shown only when no
            // settings.cfg exists, and cancelling returns false only if the file is still missing.
            if (askGraphics || !File.Exists(settings))
                using (var form = new GraphicsForm())
                    if (form.ShowDialog() != DialogResult.OK && !File.Exists(settings)) return false;

            // строка проверки на старте пишется в лог
            try { File.WriteAllText(Path.Combine(userdata, "mw-online.log"), Check.Line(userdata, gameData) + "\r\n", new UTF8Encoding(false)); } catch { }
            // папка игры — своя или собранная BaseView
            List<string> cfg = null;
            // When no game folder was set, cfg stays null and openmw.cfg gets only the custom mods
            // block.
            if (gameData != null)
            {
                List<string> missing;
                // When the replacers option is off, OpenConfig gets the folder returned by
                // BaseView.Build instead of the game folder itself.
                cfg = OpenConfig(Prefs.Replacers(userdata) ? gameData : BaseView.Build(gameData, userdata), out missing);
                if (missing.Count > 0)
                    throw new Exception("Не хватает файлов игры: " + string.Join(", ", missing) +
                        ".\n\nTamriel Rebuilt, Project Tamriel и наш перевод кладутся в папку tamriel " +
                        "рядом с MW-Online.exe (" + Path.Combine(Launcher.root, "tamriel") + "). Что и какой версии скачать — на сайте игры.");
            }
            // The mod folder tail is added only when a config was built and the folder exists.
            UserMods(root, userdata, cfg, cfg != null && Directory.Exists(ModDir) ? new List<string> { DataLine(ModDir) } : null);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var info = new ProcessStartInfo(openmw) { WorkingDirectory = engine, UseShellExecute = false };
                // Each argument is wrapped in quotes so spaces survive; quotes inside and the
                // backslashes before them or before the closing quote are escaped.
                if (gameArgs.Length > 0) info.Arguments = string.Join(" ", Array.ConvertAll(gameArgs, a =>
                    "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\""));
                var proc = Process.Start(info);
                // The first run waits up to 20 seconds. A process still running, or exiting with
                // code 0, counts as success; only a quick non-zero exit leads to the retry offer.
                // The second attempt returns right after start.
                if (attempt > 0 || !proc.WaitForExit(20000) || proc.ExitCode == 0) return true;

                DialogResult retry = MessageBox.Show(
                    "Игра закрылась сразу после запуска.\n\n" +
                    "Попробовать с графикой «Быстро» в окне 1280×720? Вернуть как было можно потом кнопкой «Графика» в меню игры.",
                    "MW-Online", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (retry != DialogResult.Yes) return false;
                // Writes the "fast" preset at 1280×720 before the second, final attempt.
                GraphicsSettings.Write(settings, "fast", 1280, 720, 2);
            }
            return true;
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "Сетевая игра", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
