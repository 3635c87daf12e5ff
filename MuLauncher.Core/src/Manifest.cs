/*
 * Turns a release manifest to and from JSON and refuses any that breaks its rules. Parse
 * deserializes with the web defaults, then runs Validate. It rewraps JSON errors as
 * InvalidDataException, the same type Validate throws for bad content. Validate checks the header
 * fields first, then each entry's path, size, hash and uniqueness.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MuLauncher.Core;

public sealed record ManifestFile(
    string Path,
    long Size,
    string Sha256,
    // Written only when true, so files without the flag serialize unchanged.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Executable = false);

/// <summary>
/// A released version of the game: exactly these files, these sizes and these
/// hashes. Everything the launcher claims — present, named the same,
/// unchanged — is checked against this object, nothing else.
/// </summary>
public sealed record Manifest(
    int FormatVersion,
    string Version,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ManifestFile> Files)
{
    public const int CurrentFormat = 1;

    internal static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static Manifest Parse(string json)
    {
        try
        {
            // The JSON text "null" deserializes to null and is reported as an empty manifest.
            Manifest manifest = JsonSerializer.Deserialize<Manifest>(json, Json) ??
                throw new InvalidDataException("Manifest is empty.");
            manifest.Validate();
            return manifest;
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("Manifest is not valid JSON.", e);
        }
    }

    public void Validate()
    {
        // This is an exact match, so a newer format such as 2 is rejected rather than partly read.
        if (FormatVersion != CurrentFormat)
            throw new InvalidDataException($"Unsupported manifest format {FormatVersion} (expected {CurrentFormat}).");
        if (string.IsNullOrWhiteSpace(Version))
            throw new InvalidDataException("Manifest has no version.");
        if (Files is null)
            throw new InvalidDataException("Manifest has no file list.");

        // Paths are compared ignoring case, so "Data/a.bin" and "data/A.BIN" count as one path.
        // Otherwise both entries could land on the same file on a case-insensitive disk.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            PathRules.ValidateRelativePath(file?.Path);
            if (file!.Size < 0)
                throw new InvalidDataException($"'{file.Path}' has a negative size.");
            if (!Hashing.IsSha256Hex(file.Sha256))
                throw new InvalidDataException($"'{file.Path}' has an invalid SHA-256.");
            if (!seen.Add(file.Path))
                throw new InvalidDataException($"'{file.Path}' is listed twice (paths are case-insensitive).");
        }
    }

}
