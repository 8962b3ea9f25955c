/*
 * Picks a launcher mode from the command-line arguments. A patch test runs first, before any
 * single-instance check. Every other mode locks the install root with a session-local mutex, so a
 * second launcher on the same folder exits. The verify mode runs a client patch pass and then a
 * resource pass, and writes counts and elapsed seconds as JSON. The preview and UI-check modes
 * render or audit the form off-screen, and with no recognised arguments the normal launcher window
 * opens.
 */
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StoneAgeLauncher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            // Expects exactly five arguments: a mode, a value handed to Patcher, a root, and a
            // JSON output path. A mode starting with "client" selects the client target, and one
            // ending in "-repair" requests repair.
            if (args.Length == 5 && args[0] == "--patch-test")
            {
                using var patcher = new Patcher(args[3], _ => { }, args[2], args[1].StartsWith("client", StringComparison.Ordinal), NasProfile.Target);
                try
                {
                    Directory.CreateDirectory(args[3]);
                    var result = Task.Run(() => patcher.Run(args[1].EndsWith("-repair", StringComparison.Ordinal), CancellationToken.None)).GetAwaiter().GetResult();
                    // Writes the run result together with the patcher's counters and executable,
                    // so the caller can check the outcome.
                    File.WriteAllText(args[4], JsonSerializer.Serialize(new { ok = true, result, patcher.ReusedFiles, patcher.HashedFiles, patcher.CacheWrites, patcher.ReleaseExecutable }));
                }
                catch (Exception ex)
                {
                    File.WriteAllText(args[4], JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                    Environment.ExitCode = 1;
                }
                return;
            }
            var root = NasProfile.DefaultRoot;
            // Only the argument shape of each mode overrides the default root. Other argument
            // lists keep DefaultRoot and open the normal window.
            if (args.Length == 2 && args[0] == "--install-dir") root = Path.GetFullPath(args[1]);
            if (args.Length >= 3 && args[0] == "--verify") root = Path.GetFullPath(args[1]);
            if (args.Length == 4 && args[0] == "--ui-check") root = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(root);
            // The root is uppercased before hashing, so paths that differ only in case share one
            // mutex. The hex hash also gives a fixed-length name with no path separators.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
            using var singleInstance = new Mutex(true, @"Local\MarinasNasLauncher_" + fingerprint, out var ownsInstance);
            if (!ownsInstance)
            {
                MessageBox.Show("이 설치 폴더의 런처가 이미 실행 중입니다.", "마리너스");
                Environment.ExitCode = 1;
                return;
            }
            // Both passes run one after the other under the held mutex. "--repair" may appear
            // anywhere in the arguments, and the stopwatch covers both passes together.
            if (args.Length >= 3 && args[0] == "--verify")
            {
                try
                {
                    var verificationStarted = Stopwatch.StartNew();
                    int clientFiles, resourceFiles;
                    using (var client = new Patcher(root, _ => { }, null, true, NasProfile.Target))
                        clientFiles = Task.Run(() => client.Run(args.Contains("--repair"), CancellationToken.None)).GetAwaiter().GetResult();
                    using (var resources = new Patcher(root, _ => { }, null, false, NasProfile.Target))
                        resourceFiles = Task.Run(() => resources.Run(args.Contains("--repair"), CancellationToken.None)).GetAwaiter().GetResult();
                    File.WriteAllText(args[2], JsonSerializer.Serialize(new { ok = true, clientFiles, resourceFiles, seconds = verificationStarted.Elapsed.TotalSeconds, source = "NAS", root }));
                }
                catch (Exception ex)
                {
                    File.WriteAllText(args[2], JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (args.Length == 2 && args[0] == "--preview")
            {
                using (var form = new LauncherForm(root, true, null, false, false))
                {
                    form.StartPosition = FormStartPosition.Manual;
                    // Placing the form far off-screen lets it be shown and laid out without
                    // becoming visible, before DrawToBitmap copies it to the file in args[1].
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    form.Update();
                    using var bitmap = new Bitmap(form.Width, form.Height);
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(args[1]);
                    return;
                }
            }
            if (args.Length == 4 && args[0] == "--ui-check")
            {
                using var form = new LauncherForm(root, true, null, false, true);
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                // AuditReady runs only after the form is shown. The finally block closes the form,
                // which ends Application.Run whether the audit succeeded or not.
                form.Shown += async (_, _) =>
                {
                    try { await form.AuditReady(args[2], args[3]); }
                    catch (Exception ex) { File.WriteAllText(args[3], JsonSerializer.Serialize(new { ok = false, error = ex.Message })); Environment.ExitCode = 1; }
                    finally { form.Close(); }
                };
                Application.Run(form);
                return;
            }
            using var main = new LauncherForm(root, false, null, false, true);
            Application.Run(main);
        }
        catch (Exception ex)
        {
            MessageBox.Show("런처를 열지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요.\n" + ex.Message, "마리너스", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Environment.ExitCode = 1;
        }
    }
}
