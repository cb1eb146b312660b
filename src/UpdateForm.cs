/*
 * Runs an external updater in machine mode from a small dialog, then either launches the game or
 * reports the failure. Each run starts a background thread that reads the updater's standard
 * output line by line and posts every line to the UI thread, where OnLine updates the title, the
 * progress bar and a pending result message. Standard error is collected in a locked buffer at the
 * same time. When the process exits, Finish acts on the exit code, and closing the window kills an
 * updater that is still running.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class UpdateForm : Form
{
    readonly string updater;
    readonly Label title, detail;
    readonly ProgressBar bar;
    readonly Button retry, repair, close;
    readonly StringBuilder log = new StringBuilder();
    Process proc;
    string resultText = "";

    public UpdateForm(string updater)
    {
        this.updater = updater;
        Text = "MW-Online";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 150);
        Font = new Font("Segoe UI", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        title = new Label();
        detail = new Label();
        bar = new ProgressBar();
        retry = new Button();
        repair = new Button();
        close = new Button();

        title.SetBounds(16, 14, 428, 22);
        title.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
        title.Text = "Проверка обновлений";
        detail.SetBounds(16, 40, 428, 36);
        bar.SetBounds(16, 80, 428, 18);
        // A maximum of 1000 gives tenth-of-a-percent steps and matches the scaling in OnLine.
        bar.Maximum = 1000;
        retry.Text = "Повторить";
        repair.Text = "Проверить файлы";
        close.Text = "Закрыть";
        retry.SetBounds(16, 110, 110, 28);
        repair.SetBounds(132, 110, 140, 28);
        close.SetBounds(334, 110, 110, 28);
        retry.Visible = repair.Visible = false;
        retry.Click += (s, e) => Begin(false);
        repair.Click += (s, e) => Begin(true);
        close.Click += (s, e) => Close();

        Controls.AddRange(new Control[] { title, detail, bar, retry, repair, close });
        // The first check starts only once the form is shown, so the worker's BeginInvoke calls
        // have a window handle to post to.
        Shown += (s, e) => Begin(false);
        // Any error from the kill is ignored, so closing the window still goes ahead.
        FormClosing += (s, e) => { try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { } };
    }

    void Begin(bool verify)
    {
        retry.Visible = repair.Visible = false;
        title.Text = verify ? "Проверка всех файлов" : "Проверка обновлений";
        detail.Text = "";
        bar.Style = ProgressBarStyle.Marquee;
        resultText = "";
        // Takes the same lock as the standard error handler, so a late error line cannot
        // interleave with the clear.
        lock (log) { log.Length = 0; }
        // The previous run has ended by the time retry or repair shows.
        if (proc != null) proc.Dispose();
        new Thread(() => RunUpdater(verify)) { IsBackground = true }.Start();
    }

    void RunUpdater(bool verify)
    {
        try
        {
            var psi = new ProcessStartInfo(updater, "--machine" + (verify ? " --verify" : ""))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            proc = Process.Start(psi);
            // Error lines arrive on a different thread from the output loop, which is why appends
            // to the buffer are locked.
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) { log.AppendLine(e.Data); } };
            proc.BeginErrorReadLine();

            string l;
            while ((l = proc.StandardOutput.ReadLine()) != null)
            {
                // Each pass gets a fresh local, so every queued lambda captures its own line
                // rather than the reused variable.
                string line = l;
                BeginInvoke(new Action(() => OnLine(line)));
            }
            proc.WaitForExit();
            int code = proc.ExitCode;
            BeginInvoke(new Action(() => Finish(code)));
        }
        catch (Exception x)
        {
            string msg = x.Message;
            // A failure to start or read the updater is reported as exit code 1 with the exception
            // text, unless the window is already closed.
            try { BeginInvoke(new Action(() => { resultText = msg; Finish(1); })); } catch (InvalidOperationException) { }
        }
    }

    void OnLine(string line)
    {
        // The first space-separated token is the message key and the remainder is its payload.
        // Keys the switch does not list are ignored.
        int sp = line.IndexOf(' ');
        string key = sp < 0 ? line : line.Substring(0, sp);
        string rest = sp < 0 ? "" : line.Substring(sp + 1);
        switch (key)
        {
            case "S":
                title.Text = rest;
                break;
            case "P":
            {
                string[] parts = rest.Split(' ');
                long a, b;
                // The payload is phase, done and total. For example, "download 524288 1048576"
                // sets the bar to 500 and the detail to "0.5 из 1.0 МБ", while the phase "apply"
                // shows file counts instead. A malformed payload changes nothing.
                if (parts.Length == 3 && long.TryParse(parts[1], out a) && long.TryParse(parts[2], out b))
                {
                    bar.Style = ProgressBarStyle.Continuous;
                    // The value is capped at 1000 when done exceeds total, and a total of zero or
                    // less shows a full bar.
                    bar.Value = b > 0 ? (int)Math.Min(1000, a * 1000 / b) : 1000;
                    detail.Text = parts[0] == "apply"
                        ? string.Format("{0} из {1} файлов", a, b)
                        : string.Format("{0:0.0} из {1:0.0} МБ", a / 1048576.0, b / 1048576.0);
                }
                break;
            }
            case "OFFLINE":
            case "E":
                // The text is only shown if the run fails, and a later message replaces an earlier
                // one.
                resultText = rest;
                break;
        }
    }

    void Finish(int code)
    {
        // Exit codes 0 and 2 both count as success. The form hides before the game starts and
        // closes afterwards.
        if (code == 0 || code == 2)
        {
            Hide();
            Launcher.StartGame();
            Close();
            return;
        }
        string text = resultText;
        // The error shown falls back in order: the protocol message first, then the collected
        // standard error, then a generic line with the exit code.
        if (text == "") { lock (log) { text = log.ToString().Trim(); } }
        if (text == "") text = "Апдейтер завершился с кодом " + code + ".";
        title.Text = "Обновление не удалось";
        detail.Text = text;
        bar.Style = ProgressBarStyle.Continuous;
        bar.Value = 0;
        retry.Visible = repair.Visible = true;
    }
}
