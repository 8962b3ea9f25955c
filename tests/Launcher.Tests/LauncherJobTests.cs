/*
 * Runs the built Launcher.exe as a child process for each job and checks its exit code and the
 * JSON or PNG it leaves behind. The patch-test cases first publish a list and files on a
 * ListServer and pass its URL, a fresh folder from NewDir and a result path. Launch blocks until
 * the launcher exits, and Read parses the result file it wrote. Runs against the same folder show
 * what a second pass reuses or fetches again.
 */
using System.Diagnostics;
using System.Text;

namespace Launcher.Tests;

/// <summary>
/// The launcher's jobs, each through the built Launcher.exe started as the user starts it.
/// </summary>
public class LauncherJobTests
{
    /// <summary>
    /// The name holds a space, so Launch's quoting is what keeps such a path one argument; the
    /// folder itself is not created here.
    /// </summary>
    internal static string NewDir() => Path.Combine(Path.GetTempPath(), "launcher test " + Path.GetRandomFileName());

    internal static int Launch(params string[] args)
    {
        // Launcher.exe must sit in the test assembly's base directory; every argument is wrapped
        // in double quotes and the quoted arguments are joined with spaces.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe"), string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;
        // A launcher still running after 120 seconds fails the test instead of hanging it.
        Assert.True(process.WaitForExit(120000));
        return process.ExitCode;
    }

    internal static JsonElement Read(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void PatchTestInstallsResourcesThenReusesThemAndFetchesAChangedOne()
    {
        using var server = new ListServer();
        // The space in "field 01.map" must survive URL escaping, since the server unescapes the
        // request path before looking it up.
        var files = new Dictionary<string, byte[]> { ["SAOriginClient/version.txt"] = Encoding.UTF8.GetBytes("v1"), ["SAOriginClient/maps/field 01.map"] = new byte[5000] };
        server.Publish("manifest.json", "sa-pc-resources-v1", files);
        var dir = NewDir();
        var result = dir + ".json";

        // A first run into an empty folder reports 2 in result, one for each listed file.
        Assert.Equal(0, Launch("--patch-test", "resources", server.Url, dir, result));
        Assert.Equal(2, Read(result).GetProperty("result").GetInt32());
        foreach (var file in files) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(dir, file.Key)));

        // A second run over the same folder reports both files as reused.
        Assert.Equal(0, Launch("--patch-test", "resources", server.Url, dir, result));
        Assert.Equal(2, Read(result).GetProperty("ReusedFiles").GetInt32());

        // Changing one file's content makes only that file count as hashed, and its published
        // content "v1" is written back.
        File.WriteAllText(Path.Combine(dir, "SAOriginClient/version.txt"), "changed");
        Assert.Equal(0, Launch("--patch-test", "resources", server.Url, dir, result));
        Assert.Equal(1, Read(result).GetProperty("HashedFiles").GetInt32());
        Assert.Equal("v1", File.ReadAllText(Path.Combine(dir, "SAOriginClient/version.txt")));
    }

    [Fact]
    public void PatchTestFindsTheClientReleaseAndRefusesOneWithoutItsData()
    {
        using var server = new ListServer();
        // The release folder name is 64 characters long, the length of a hex SHA-256.
        var release = "ClientReleases/" + new string('c', 64) + "/";
        var exe = new Dictionary<string, byte[]> { [release + "SAClient.exe"] = new byte[] { 77, 90 } };
        // new(exe) copies the dictionary before adding the data file, so exe alone stays the list
        // without it for the second publish.
        server.Publish("client-release.json", "sa-pc-client-v1", new(exe) { [release + "SAClient_Data/Managed/Assembly-CSharp.dll"] = new byte[10] });
        var dir = NewDir();
        var result = dir + ".json";

        Assert.Equal(0, Launch("--patch-test", "client", server.Url, dir, result));
        // The executable is reported relative to the install folder, as LauncherForm later
        // combines it with root.
        Assert.Equal(release + "SAClient.exe", Read(result).GetProperty("ReleaseExecutable").GetString());
        Assert.Equal(0, Launch("--patch-test", "client-repair", server.Url, dir, result));
        Assert.Equal(0, Read(result).GetProperty("result").GetInt32());

        // Republishing without the data file into a fresh folder makes the client job exit with 1
        // and write ok false with the failure's message.
        server.Publish("client-release.json", "sa-pc-client-v1", exe);
        Assert.Equal(1, Launch("--patch-test", "client", server.Url, NewDir(), result));
        Assert.False(Read(result).GetProperty("ok").GetBoolean());
        Assert.Equal("클라이언트 구성 파일이 누락되었습니다.", Read(result).GetProperty("error").GetString());
    }

    [Fact]
    public void PreviewWritesAPngOfTheWindow()
    {
        var png = NewDir() + ".png";
        Assert.Equal(0, Launch("--preview", png));
        var header = File.ReadAllBytes(png).Take(24).ToArray();
        // The first four bytes are the PNG signature; bytes 16 to 19 hold the image width,
        // big-endian, which must reach the form's 480-pixel client width.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, header.Take(4));
        Assert.True((header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19]) >= 480);
    }
}
