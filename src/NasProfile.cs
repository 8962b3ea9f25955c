/*
 * Builds the launch settings for the game client. The resolved executable must lie inside the
 * install root and exist before anything else happens. The process then starts in the executable's
 * own folder with a fixed list of command-line arguments. Inherited variables starting with SA_
 * are cleared, and this profile's server endpoints are set in their place.
 */
using System.Diagnostics;

namespace StoneAgeLauncher;

internal static class NasProfile
{
    internal const string Host = "launcher-host.example";
    internal const string Api = "https://launcher-host.example/stonemy/nas_api.php?route=";
    internal static readonly PatchTarget Target = new("https://launcher-host.example/stonemy/resource_files/releases/20261013/pc_resources", Host, "SAClient.exe");
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Marinas", "NAS");
    internal static ProcessStartInfo GameStart(string root, string executable)
    {
        root = Path.GetFullPath(root);
        string client = Path.GetFullPath(executable);
        // The root gets exactly one trailing separator before the prefix test, so a root of
        // C:\Game accepts C:\Game\SAClient.exe but rejects C:\GameX\SAClient.exe. The comparison
        // ignores case.
        if (!client.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(client)) throw new PatchFailure("검증한 게임 실행 파일을 찾지 못했습니다. 다시 확인을 눌러 주세요.");
        Directory.CreateDirectory(Path.Combine(root, "Logs"));
        var info = new ProcessStartInfo(client)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(client)!,
        };
        // Keys are copied with ToArray before removal, because removing entries while enumerating
        // the live collection would fail.
        foreach (var name in info.Environment.Keys.Where(k => k.StartsWith("SA_", StringComparison.OrdinalIgnoreCase)).ToArray()) info.Environment.Remove(name);
        // ArgumentList quotes each entry separately. Flag values such as 1280 and the log path are
        // their own entries directly after their flag.
        foreach (var argument in new[] { "--host=" + Host, "--port=" + Patcher.Port, "--account-register-url=" + Api + "/api/accounts/register", "-screen-fullscreen", "0", "-screen-width", "1280", "-screen-height", "720", "-logFile", Path.Combine(root, "Logs", "player.log") }) info.ArgumentList.Add(argument);
        info.Environment["SA_ORIGIN_CLIENT_ROOT"] = Path.Combine(root, "SAOriginClient");
        info.Environment["SA_CLASSIC_UI"] = "0";
        info.Environment["SA_ACCOUNT_REGISTER_URL"] = Api + "/api/accounts/register";
        info.Environment["SA_DISCORD_LOGIN_URL"] = Api + "/api/accounts/discord/community/login";
        info.Environment["SA_DISCORD_LINKED_CHANNEL_URL"] = Api + "/api/discord/community/linked-channel/session";
        info.Environment["SA_FAMILY_BADGE_BASE_URL"] = Api + "/family_badges";
        info.Environment["SA_FAMILY_BADGE_UPLOAD_URL"] = Api + "/api/family_badges";
        info.Environment["SA_FAMILY_BADGE_UPLOAD_BASE_URL"] = Api + "/api/family_badges";
        return info;
    }
}
