/*
 * Runs the --verify and --ui-check jobs and GameStart against the patch server that serves the
 * site folder. The launcher uses NasProfile.Target's address, so no ListServer is involved.
 * Expected counts and paths come from the list files themselves, so the tests follow whatever is
 * published there.
 */
using System.Diagnostics;

namespace Launcher.Tests;

/// <summary>
/// The jobs that use NasProfile.Target, against the patch server stand-in that
/// stubs/patch-server/start serves; its lists are read from the folder it serves.
/// </summary>
public class StandInTests
{
    private static readonly string Site = Path.Combine(FindRepo(AppDomain.CurrentDomain.BaseDirectory), "stubs", "patch-server", "www", "site");

    /// <summary>
    /// Climbs parent folders from the test output until one contains a stubs folder.
    /// </summary>
    private static string FindRepo(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    private static string[] Listed(string list) => LauncherJobTests.Read(Path.Combine(Site, list)).GetProperty("files").EnumerateArray().Select(f => f.GetProperty("path").GetString()!).ToArray();

    [Fact]
    public void VerifyInstallsTheClientAndTheResources()
    {
        var dir = LauncherJobTests.NewDir();
        // A complete .part, as a run stopped while hashing it leaves, must not be resumed past its end.
        var resources = Listed("manifest.json");
        var partial = Path.Combine(dir, resources[0] + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // The .part is a full copy of the first resource, so resuming from its length would ask
        // for bytes past the end.
        File.Copy(Path.Combine(Site, resources[0]), partial);
        Assert.Equal(0, LauncherJobTests.Launch("--verify", dir, dir + ".json"));
        var result = LauncherJobTests.Read(dir + ".json");
        Assert.True(result.GetProperty("ok").GetBoolean());
        // The reported counts must equal the number of paths in each list, and the source must be
        // NAS.
        Assert.Equal(Listed("client-release.json").Length, result.GetProperty("clientFiles").GetInt32());
        Assert.Equal(resources.Length, result.GetProperty("resourceFiles").GetInt32());
        Assert.Equal("NAS", result.GetProperty("source").GetString());
        Assert.All(Listed("client-release.json").Concat(resources), path => Assert.True(File.Exists(Path.Combine(dir, path)), path));
    }

    [Fact]
    public void UiCheckPassesWithGameStartEnabled()
    {
        var dir = LauncherJobTests.NewDir();
        // --ui-check takes the install folder, the screenshot path and the result path; ok also
        // requires no clipped control.
        Assert.Equal(0, LauncherJobTests.Launch("--ui-check", dir, dir + ".png", dir + ".json"));
        var result = LauncherJobTests.Read(dir + ".json");
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.True(result.GetProperty("startEnabled").GetBoolean());
        Assert.True(File.Exists(dir + ".png"));
    }

    [Fact]
    public void GameStartRunsTheVerifiedClient()
    {
        var dir = LauncherJobTests.NewDir();
        Assert.Equal(0, LauncherJobTests.Launch("--verify", dir, dir + ".json"));
        // Single requires exactly one listed path ending in /SAClient.exe; it is joined to the
        // folder with "/".
        var executable = Listed("client-release.json").Single(p => p.EndsWith("/SAClient.exe"));
        using (var client = Process.Start(NasProfile.GameStart(dir, dir + "/" + executable))!) Assert.True(client.WaitForExit(60000));
        var log = File.ReadAllLines(Path.Combine(dir, "Logs", "player.log"));
        Assert.Contains("--host=launcher-host.example", log);
        // The client run here writes its arguments, SA_ variables and working folder into the file
        // named after -logFile, so the entry following -logFile must be that log's own path.
        Assert.Equal(Path.Combine(dir, "Logs", "player.log"), log[Array.IndexOf(log, "-logFile") + 1]);
        Assert.Contains("SA_ORIGIN_CLIENT_ROOT=" + Path.Combine(dir, "SAOriginClient"), log);
    }
}
