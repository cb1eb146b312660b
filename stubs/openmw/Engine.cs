// Stand-in for the OpenMW engine (engine/openmw.exe): it prints what it was given and checks
// that every content file lies in a data folder, then exits as the engine would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class Engine
{
    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.WriteLine("openmw stand-in, arguments: " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
        string userdata = Path.Combine("..", "userdata");
        var data = new List<string>();
        var content = new List<string>();
        string cfg = Path.Combine(userdata, "openmw.cfg");
        if (File.Exists(cfg))
            foreach (string line in File.ReadAllLines(cfg))
            {
                if (!line.StartsWith("data=") && !line.StartsWith("fallback-archive=") && !line.StartsWith("content=")) continue;
                Console.WriteLine(line);
                string value = line.Substring(line.IndexOf('=') + 1);
                // Only && is unescaped here; OpenMW's openmw.cfg also escapes a quote inside a
                // quoted path as &", which this stub leaves as it is.
                if (line.StartsWith("data=")) data.Add(value.Trim('"').Replace("&&", "&"));
                if (line.StartsWith("content=")) content.Add(value);
            }
        string settings = Path.Combine(userdata, "settings.cfg");
        if (File.Exists(settings))
        {
            string section = null;
            foreach (string line in File.ReadAllLines(settings))
            {
                if (line.StartsWith("[")) section = line.Trim();
                else if (section == "[Video]" && (line.StartsWith("resolution ") || line.StartsWith("window mode"))) Console.WriteLine(line);
            }
        }
        foreach (string c in content)
            if (!data.Any(d => File.Exists(Path.Combine(d, c))))
            {
                Console.WriteLine("content file not found in any data folder: " + c);
                return 1;
            }
        return 0;
    }
}
