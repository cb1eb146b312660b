// Stand-in for the updater and its update server (bin/mw-update.exe). It speaks the protocol
// that UpdateForm reads: S <title>, P <phase> <done> <total>, E <text>. It walks the client
// folder for real; the exit code comes from MW_UPDATE_EXIT (0 when unset).
using System;
using System.IO;
using System.Linq;
using System.Text;

static class Updater
{
    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        bool verify = args.Contains("--verify");
        string client = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var files = Directory.GetFiles(client, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
        Console.WriteLine("S " + (verify ? "Проверка всех файлов" : "Проверка обновлений"));
        long total = files.Sum(f => f.Length), done = 0;
        for (int i = 0; i < files.Count; i++)
        {
            // --verify reads each file and counts bytes; a plain run counts files.
            if (verify)
            {
                done += File.ReadAllBytes(files[i].FullName).Length;
                Console.WriteLine("P verify " + done + " " + total);
            }
            else Console.WriteLine("P apply " + (i + 1) + " " + files.Count);
        }
        int code;
        if (!int.TryParse(Environment.GetEnvironmentVariable("MW_UPDATE_EXIT"), out code)) code = 0;
        if (code != 0 && code != 2) Console.WriteLine("E Сервер обновлений ответил ошибкой (код " + code + ")");
        return code;
    }
}
