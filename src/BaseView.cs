/*
 * Builds a mw-base folder under the user data folder that holds only what the game needs from a
 * given game folder. Build reads the source path recorded in .source and wipes the folder with
 * Clear when that path differs. It then hard-links or copies the master files that Files picks,
 * joins the listed media folders as junctions, and copies the menu textures. Same decides whether
 * an existing file can be kept, so repeated runs redo only files that changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

// mw-base — отдельная копия только тех файлов, которые нужны игре.
// Файлы — жёсткие ссылки на оригиналы (не вышло — копии), папки Music, Sound, Video и прочие — связки.
static class BaseView {

    /// <summary>
    /// Folders joined whole as junctions by Build; each is matched case-insensitively among the
    /// top-level folders of the game folder.
    /// </summary>
    static readonly string[] Dirs = { "Music", "Sound", "Video", "Splash", "Fonts", "BookArt" };

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateHardLink(string link, string existing, IntPtr security);

    /// <summary>
    /// Wanted names come from the first entry of each master in Game.Masters, plus files sharing
    /// its stem: Morrowind.esm adds Morrowind.bsa, .cel, .top and .mrk. Only names found directly
    /// in the game folder are returned, as full paths in that order.
    /// </summary>
    static List<string> Files(string game) {
        var wanted = new List<string>();
        foreach (var m in Game.Masters) {
            // главный файл, его bsa и cel/top/mrk с тем же именем
            wanted.Add(m[0]);
            string stem = Path.GetFileNameWithoutExtension(m[0]);
            wanted.Add(stem + ".bsa");
            wanted.AddRange(new[] { ".cel", ".top", ".mrk" }.Select(e => stem + e));
        }
        var real = Directory.GetFiles(game).ToDictionary(f => Path.GetFileName(f), f => f, StringComparer.OrdinalIgnoreCase);
        return wanted.Where(real.ContainsKey).Select(n => real[n]).ToList();
    }

    /// <summary>
    /// A hard link shares size and write time with its source, so a file linked on an earlier run
    /// counts as unchanged here.
    /// </summary>
    static bool Same(string a, string b) {
        var fa = new FileInfo(a); var fb = new FileInfo(b);
        return fb.Exists && fa.Length == fb.Length && fa.LastWriteTimeUtc == fb.LastWriteTimeUtc;
    }

    static void Clear(string dir) {
        foreach (string d in Directory.GetDirectories(dir)) {
            // Папку-связку удаляем саму, не спускаясь в неё: иначе пропадёт содержимое оригинала.
            if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) Directory.Delete(d);
            else { Clear(d); Directory.Delete(d); }
        }
        foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
    }

    public static string Build(string game, string userdata) {
        string dir = Path.Combine(userdata, "mw-base");
        string mark = Path.Combine(dir, ".source");

        // копия собрана для другой папки игры — сносится
        if (Directory.Exists(dir) && (!File.Exists(mark) || File.ReadAllText(mark).Trim() != game)) Clear(dir);

        Directory.CreateDirectory(dir);
        File.WriteAllText(mark, game);

        foreach (string f in Files(game)) {
            string dst = Path.Combine(dir, Path.GetFileName(f));
            if (Same(f, dst)) continue;
            // A leftover file is deleted first because CreateHardLink fails when the target name
            // already exists.
            if (File.Exists(dst)) File.Delete(dst);
            if (!CreateHardLink(dst, f, IntPtr.Zero)) File.Copy(f, dst);
        }

        foreach (string name in Dirs) {
            string src = Directory.GetDirectories(game).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
            string dst = Path.Combine(dir, name);
            // An existing junction is kept as is; a junction pointing at another game folder is
            // only removed by Clear, when the recorded source changes.
            if (src == null || Directory.Exists(dst)) continue;
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c mklink /J \"" + dst + "\" \"" + src + "\"");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            using (var link = System.Diagnostics.Process.Start(psi)) link.WaitForExit();
        }
        // из Textures — только картинки меню
        string menuSrc = Directory.GetDirectories(game).FirstOrDefault(d => string.Equals(Path.GetFileName(d), "Textures", StringComparison.OrdinalIgnoreCase));
        if (menuSrc != null) {
            string menuDst = Path.Combine(dir, "Textures"); Directory.CreateDirectory(menuDst);
            foreach (string f in Directory.GetFiles(menuSrc)) {
                string n = Path.GetFileName(f).ToLowerInvariant();
                // Keeps only names beginning with menu, tx_menubook, _land_default or tx_dagoth,
                // compared lowercased: Menu_Book.dds passes, tx_sky.dds is skipped.
                if (!(n.StartsWith("menu") || n.StartsWith("tx_menubook") || n.StartsWith("_land_default")) && !n.StartsWith("tx_dagoth")) continue;
                string d = Path.Combine(menuDst, Path.GetFileName(f));
                if (!Same(f, d)) File.Copy(f, d, true);
            }
        }
        return dir;
    }
}
