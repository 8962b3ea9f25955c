/*
 * These records are exchanged with the patch server and the local cache; lower-case parameter
 * names match the manifest's JSON keys under the default case-sensitive deserializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StoneAgeLauncher;

public sealed record Manifest(string format, long totalBytes, PatchFile[] files);
public sealed record PatchFile(string path, long bytes, string sha256);
public sealed record CacheEntry(string sha256, long ticks);
public sealed record ProgressInfo(string Stage, int Files, int TotalFiles, long Bytes, long TotalBytes);
public sealed record PatchTarget(string ResourceBaseUrl, string GameHost, string ExecutableName);
public sealed class PatchFailure(string message) : Exception(message);
