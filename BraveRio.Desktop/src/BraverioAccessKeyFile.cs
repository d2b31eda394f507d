/*
 * Reads, writes and finds access-key files: JSON documents that carry a server address, a key id,
 * a token, user names and validity dates. Load and Save both run Validate, so a key that fails the
 * format, token or expiry checks can be neither read nor written. Each validation also passes
 * ServerBaseUrl through WindowsDpapiBraverioServerCredentialStore.NormalizeUrl.
 * FindOnRemovableDrives and FirstRemovableRoot scan ready removable drives, to locate existing
 * keys or a place to write one.
 */
using System.IO;
using System.Text.Json;

namespace BraveRio.Desktop;

internal sealed class BraverioAccessKeyFile
{
    /// <summary>
    /// Deserialization starts from these defaults, so a file that omits Format or Version still
    /// passes the check in Validate.
    /// </summary>
    public string Format { get; set; } = "braverio-access-key";
    public int Version { get; set; } = 1;
    public string ServerBaseUrl { get; set; }
    public string KeyId { get; set; }
    public string Token { get; set; }
    public string Login { get; set; }
    public string FullName { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Case-insensitive property names let files with other casing load; Save serializes with the
    /// same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public void Save(string path)
    {
        Validate();
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to a sibling .new file and then moving it over path with overwrite means a
        // failed write leaves any existing key file in place.
        var temp = path + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, path, true);
    }

    public static BraverioAccessKeyFile Load(string path)
    {
        // A blank path is reported as not found rather than passed to File.Exists.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("Файл ключа доступа не найден.", path);
        }
        // A JSON literal null deserializes to null and is reported as an empty file.
        var value = JsonSerializer.Deserialize<BraverioAccessKeyFile>(File.ReadAllText(path), JsonOptions)
                    ?? throw new InvalidDataException("Файл ключа доступа пуст.");
        value.Validate();
        return value;
    }

    /// <summary>
    /// Looks only in the root and a "Braverio" folder of ready removable drives; duplicates are
    /// removed ignoring case.
    /// </summary>
    public static IReadOnlyList<string> FindOnRemovableDrives()
    {
        var found = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.DriveType != DriveType.Removable)
                {
                    continue;
                }
                // An IO or access error on a drive skips the rest of that drive, keeps files
                // already collected from it, and moves on to the next drive.
                found.AddRange(Directory.EnumerateFiles(drive.RootDirectory.FullName, "*.braverio-key", SearchOption.TopDirectoryOnly));
                var preferred = System.IO.Path.Combine(drive.RootDirectory.FullName, "Braverio");
                if (Directory.Exists(preferred))
                {
                    found.AddRange(Directory.EnumerateFiles(preferred, "*.braverio-key", SearchOption.TopDirectoryOnly));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static string? FirstRemovableRoot()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.IsReady && drive.DriveType == DriveType.Removable)
                {
                    return drive.RootDirectory.FullName;
                }
            }
            catch (IOException)
            {
            }
        }
        return null;
    }

    private void Validate()
    {
        if (!string.Equals(Format, "braverio-access-key", StringComparison.Ordinal) || Version != 1)
        {
            throw new InvalidDataException("Неизвестный формат ключа доступа Компас оценка.");
        }
        // The key id must parse as a GUID, and the token must be non-blank and at least 40
        // characters long.
        if (!Guid.TryParse(KeyId, out _) || string.IsNullOrWhiteSpace(Token) || Token.Length < 40)
        {
            throw new InvalidDataException("Файл ключа доступа повреждён.");
        }
        ServerBaseUrl = WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(ServerBaseUrl);
        // Expiry is checked last, after normalization, and an expired key raises
        // UnauthorizedAccessException rather than InvalidDataException, so callers can tell it
        // apart from a malformed file.
        if (ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new UnauthorizedAccessException("Срок действия ключа доступа истёк.");
        }
    }
}
