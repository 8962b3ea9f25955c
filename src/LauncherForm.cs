using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.Json;

namespace StoneAgeLauncher;

/// <summary>
/// The launcher's window: checks or repairs the client release and then the resources, and starts
/// the verified client. A preview window reports failures only in its status line.
/// </summary>
internal sealed class LauncherForm : Form
{
    private readonly string root;
    private readonly bool preview;
    private readonly string? testUrl;
    private readonly bool repair;
    private readonly bool checkOnShown;
    private readonly CancellationTokenSource closing = new();
    private readonly Label status = new() { Name = "status", Location = new Point(12, 14), Size = new Size(456, 24), AutoEllipsis = true, Text = "확인을 눌러 게임 파일을 점검해 주세요." };
    private readonly ProgressBar bar = new() { Name = "progress", Location = new Point(12, 44), Size = new Size(456, 20), Maximum = 1000 };
    private readonly Button check = new() { Name = "check", Location = new Point(12, 78), Size = new Size(110, 32), Text = "확인" };
    private readonly Button repairButton = new() { Name = "repair", Location = new Point(134, 78), Size = new Size(110, 32), Text = "게임 복구" };
    private readonly Button start = new() { Name = "start", Location = new Point(358, 78), Size = new Size(110, 32), Text = "게임 시작", Enabled = false };
    private string? releaseExecutable;
    private Task? checking;

    public LauncherForm(string root, bool preview, string? testUrl, bool repair, bool checkOnShown)
    {
        this.root = root;
        this.preview = preview;
        this.testUrl = testUrl;
        this.repair = repair;
        this.checkOnShown = checkOnShown;
        Text = "마리너스";
        ClientSize = new Size(480, 122);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Controls.AddRange(new Control[] { status, bar, check, repairButton, start });
        check.Click += (_, _) => checking = Check(false);
        repairButton.Click += (_, _) => checking = Check(true);
        start.Click += (_, _) => StartGame();
    }

    /// <summary>
    /// The check starts before the Shown handlers run, so a handler can await it.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        if (checkOnShown) checking = Check(repair);
        base.OnShown(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        closing.Cancel();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Runs the client release and then the resources, as --verify does. Never throws: a failure
    /// ends in the status line and, outside preview, in a dialog.
    /// </summary>
    private async Task Check(bool repair)
    {
        check.Enabled = repairButton.Enabled = start.Enabled = false;
        bar.Value = 0;
        status.Text = repair ? "게임 파일을 복구하는 중입니다." : "게임 파일을 확인하는 중입니다.";
        try
        {
            using var client = new Patcher(root, Report, testUrl, true, NasProfile.Target);
            await client.Run(repair, closing.Token);
            using var resources = new Patcher(root, Report, testUrl, false, NasProfile.Target);
            // Only a declined repair prompt returns no files; nothing was checked then.
            if (await resources.Run(repair, closing.Token) == 0) status.Text = "게임 복구를 취소했습니다.";
            else
            {
                releaseExecutable = client.ReleaseExecutable;
                status.Text = "게임 파일이 최신입니다. 게임 시작을 눌러 주세요.";
                start.Enabled = true;
            }
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { return; }
        catch (Exception ex) { Fail(ex.Message); }
        check.Enabled = repairButton.Enabled = true;
    }

    private void Report(ProgressInfo p)
    {
        status.Text = p.Bytes > 0 ? $"{p.Stage} ({p.Bytes / 1024:N0} / {p.TotalBytes / 1024:N0} KB)" : $"{p.Stage} ({p.Files} / {p.TotalFiles})";
        // Bytes of a retried download count again, so the share is capped at the bar's end.
        bar.Value = (int)Math.Min(1000, p.Bytes > 0 ? 1000 * p.Bytes / Math.Max(1, p.TotalBytes) : 1000L * p.Files / Math.Max(1, p.TotalFiles));
    }

    private void Fail(string message)
    {
        status.Text = message;
        if (!preview) MessageBox.Show(message, "마리너스", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void StartGame()
    {
        try
        {
            Process.Start(NasProfile.GameStart(root, Path.Combine(root, releaseExecutable!)));
            Close();
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Waits for the check started on Shown, saves the window as --preview draws it and writes the
    /// result; ok needs 게임 시작 enabled and no control clipped by the window or by its own text.
    /// </summary>
    internal async Task AuditReady(string screenshotPath, string resultPath)
    {
        if (checking is not null) await checking;
        using (var bitmap = new Bitmap(Width, Height))
        {
            DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(screenshotPath, ImageFormat.Png);
        }
        var clipped = Controls.Cast<Control>().Where(c => c.Visible && (!ClientRectangle.Contains(c.Bounds) || TextRenderer.MeasureText(c.Text, c.Font).Width > c.Width)).Select(c => c.Name).ToArray();
        var ok = start.Enabled && clipped.Length == 0;
        File.WriteAllText(resultPath, JsonSerializer.Serialize(new { ok, status = status.Text, startEnabled = start.Enabled, clipped }));
        if (!ok) Environment.ExitCode = 1;
    }
}
