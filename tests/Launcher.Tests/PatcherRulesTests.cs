/*
 * Calls Patcher and NasProfile.GameStart in the test process instead of through Launcher.exe.
 * Patcher gets no progress callback and is pointed at a ListServer through its URL argument. The
 * list cases expect a PatchFailure with a given message before the install folder exists at all.
 * The download cases check that a .part file resumes with one Range request and that a slow body
 * is not abandoned. The GameStart cases build a root holding a client file and inspect the
 * ProcessStartInfo returned, without starting it.
 */
namespace Launcher.Tests;

/// <summary>
/// The rules the jobs rest on: Patcher's list checks and resume, and NasProfile.GameStart's checks.
/// </summary>
public class PatcherRulesTests
{
    /// <summary>
    /// false selects the resources list rather than the client release, the same flag
    /// LauncherForm.Check passes for its second Patcher.
    /// </summary>
    private static Patcher Resources(string dir, ListServer server) => new(dir, null, server.Url, false, NasProfile.Target);

    [Fact]
    public async Task ABrokenListIsRefusedBeforeAnythingIsWritten()
    {
        using var server = new ListServer();
        var one = new byte[] { 1 };
        // In order: a ".." segment, a backslash, a segment ending in a dot, two paths that differ
        // only in case, totalBytes 2 against one listed byte, and the client format in the
        // resources list.
        var cases = new (string format, Dictionary<string, byte[]> files, long? total, string message)[]
        {
            ("sa-pc-resources-v1", new() { ["SAOriginClient/../x.txt"] = one }, null, "안전하지 않은 패치 경로를 차단했습니다."),
            ("sa-pc-resources-v1", new() { ["SAOriginClient\\x.txt"] = one }, null, "안전하지 않은 패치 경로를 차단했습니다."),
            ("sa-pc-resources-v1", new() { ["SAOriginClient/maps./x.txt"] = one }, null, "안전하지 않은 패치 경로를 차단했습니다."),
            ("sa-pc-resources-v1", new() { ["SAOriginClient/A.txt"] = one, ["SAOriginClient/a.txt"] = one }, null, "패치 목록에 잘못된 파일 정보가 있습니다."),
            ("sa-pc-resources-v1", new() { ["SAOriginClient/a.txt"] = one }, 2, "패치 크기 정보가 일치하지 않습니다."),
            ("sa-pc-client-v1", new() { ["SAOriginClient/a.txt"] = one }, null, "패치 목록 형식이 올바르지 않습니다."),
        };
        foreach (var (format, files, total, message) in cases)
        {
            // Each case republishes manifest.json on one server; files from earlier cases stay
            // served but are no longer listed.
            server.Publish("manifest.json", format, files, total);
            // A fresh folder per case lets Directory.Exists prove that nothing was created for
            // that list.
            var dir = LauncherJobTests.NewDir();
            using var patcher = Resources(dir, server);
            Assert.Equal(message, (await Assert.ThrowsAsync<PatchFailure>(() => patcher.Run(false, CancellationToken.None))).Message);
            Assert.False(Directory.Exists(dir));
        }
    }

    [Fact]
    public async Task ProbeCountsTheListWithoutWriting()
    {
        using var server = new ListServer();
        server.Publish("manifest.json", "sa-pc-resources-v1", new() { ["SAOriginClient/a.txt"] = new byte[3], ["SAOriginClient/b.txt"] = new byte[4] });
        var dir = LauncherJobTests.NewDir();
        using var patcher = Resources(dir, server);
        // Probe returns the listed file count, 2 here, and leaves the folder uncreated.
        Assert.Equal(2, await patcher.Probe(CancellationToken.None));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task APartialFileIsResumedWithARangeRequest()
    {
        using var server = new ListServer();
        var data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        server.Publish("manifest.json", "sa-pc-resources-v1", new() { ["SAOriginClient/big.bin"] = data });
        var dir = LauncherJobTests.NewDir();
        var target = Path.Combine(dir, "SAOriginClient", "big.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A .part holding the first 40 of the 100 bytes (values 0 to 99) sits beside the target,
        // as an interrupted download leaves it.
        File.WriteAllBytes(target + ".part", data.Take(40).ToArray());
        using var patcher = Resources(dir, server);
        Assert.Equal(1, await patcher.Run(false, CancellationToken.None));
        // Exactly one Range request is made, starting at byte 40, the length of the .part.
        Assert.Equal(new[] { "bytes=40-" }, server.Ranges);
        Assert.Equal(data, File.ReadAllBytes(target));
        // Once the file is complete it is in place under its own name and no .part remains.
        Assert.False(File.Exists(target + ".part"));
    }

    [Fact]
    public async Task ASlowButSteadyDownloadIsNotCutOff()
    {
        using var server = new ListServer { PauseMs = 1000 };
        // 33 pieces of 1 KiB with a one-second pause after each take about 33 seconds, so any
        // timeout in Patcher must allow a body that slow while it keeps arriving.
        var data = new byte[33 * 1024];
        server.Publish("manifest.json", "sa-pc-resources-v1", new() { ["SAOriginClient/slow.bin"] = data });
        var dir = LauncherJobTests.NewDir();
        using var patcher = Resources(dir, server);
        Assert.Equal(1, await patcher.Run(false, CancellationToken.None));
        // No Range request means the body came in one request and was never restarted.
        Assert.Empty(server.Ranges);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "SAOriginClient", "slow.bin")));
    }

    [Fact]
    public void GameStartRefusesAnExecutableOutsideTheRootOrMissing()
    {
        var root = LauncherJobTests.NewDir();
        // root + "x" is a sibling folder whose path starts with root's text, so only a check on
        // whole path segments refuses it.
        Directory.CreateDirectory(root + "x");
        File.WriteAllText(Path.Combine(root + "x", "SAClient.exe"), "");
        Assert.Throws<PatchFailure>(() => NasProfile.GameStart(root, Path.Combine(root + "x", "SAClient.exe")));
        // An executable inside root that does not exist is refused too.
        Assert.Throws<PatchFailure>(() => NasProfile.GameStart(root, Path.Combine(root, "SAClient.exe")));
    }

    [Fact]
    public void GameStartSetsItsArgumentsAndOnlyItsOwnSaVariables()
    {
        var root = LauncherJobTests.NewDir();
        var client = Path.Combine(root, "ClientReleases", "SAClient.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(client)!);
        File.WriteAllText(client, "");
        // SA_STALE is set in this test process, whose environment GameStart's start info would
        // inherit unless it drops foreign SA_ variables.
        Environment.SetEnvironmentVariable("SA_STALE", "1");
        var info = NasProfile.GameStart(root, client);
        Assert.StartsWith("--host=launcher-host.example --port=12345 ", info.Arguments);
        // The log path is quoted and lies in a Logs folder under root, which GameStart creates.
        Assert.EndsWith(" -logFile \"" + Path.Combine(root, "Logs", "player.log") + "\"", info.Arguments);
        Assert.True(Directory.Exists(Path.Combine(root, "Logs")));
        // The client starts in its own folder, not in root.
        Assert.Equal(Path.GetDirectoryName(client), info.WorkingDirectory);
        Assert.Equal(Path.Combine(root, "SAOriginClient"), info.Environment["SA_ORIGIN_CLIENT_ROOT"]);
        Assert.False(info.Environment.ContainsKey("SA_STALE"));
    }
}
