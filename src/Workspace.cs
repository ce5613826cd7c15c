/*
 * Defines the persisted workspace record, shared JSON options, and a store that keeps the record
 * as workspace.json. Load returns defaults for a missing or oversized file and for caught I/O,
 * access, JSON or validation errors. Save validates the workspace, caps its size, and writes
 * through a temporary file.
 */
using System.Text.Json;

namespace IdleOnDuty;

public sealed record Workspace
{
    public int Version { get; init; } = 2;
    public Configuration Config { get; init; } = new();
    public Preferences Preferences { get; init; } = new();
    public JsonElement[] Routines { get; init; } = [];

    public void Validate()
    {
        // These null checks matter because an explicit JSON null overrides the property defaults.
        if (Version != 2 || Config is null || Preferences is null || Routines is null) throw new InvalidOperationException("Invalid workspace.");
        Config.Validate();
        Preferences.Validate();
    }
}

public static class Json
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; nesting is capped at 16
    /// levels.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T Read<T>(string value) => JsonSerializer.Deserialize<T>(value, Options) ?? throw new InvalidOperationException("Missing request data.");
}

public sealed class WorkspaceStore(string directory)
{
    internal const int MaximumBytes = 128_000;
    public string DirectoryPath { get; } = directory;
    private string FilePath => Path.Combine(DirectoryPath, "workspace.json");

    public Workspace Load()
    {
        try
        {
            // Files over 128,000 bytes are skipped before reading and yield a default workspace.
            if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > MaximumBytes) return new();
            var workspace = Json.Read<Workspace>(File.ReadAllText(FilePath));
            // Any "clicks" entry is removed from actions and intervals before validation.
            workspace.Config?.Actions?.Remove("clicks");
            workspace.Config?.Intervals?.Remove("clicks");
            workspace.Validate();
            return workspace;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException) { return new(); }
    }

    public void Save(Workspace workspace)
    {
        workspace.Validate();
        string json = Json.Write(workspace);
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidOperationException("Workspace is too large to save.");
        Directory.CreateDirectory(DirectoryPath);
        string temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, json);
        // Moving the finished temporary file over the target means a failed write leaves the
        // previous workspace.json in place.
        File.Move(temporary, FilePath, overwrite: true);
    }
}
