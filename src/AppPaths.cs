/*
 * Resolves a per-user data folder under local application data on first use, creating it and
 * copying selected files from a second folder beside it when that folder exists. The Lazy field
 * runs this setup once, on the first read of DataDirectory.
 */
namespace DorteRen;

public static class AppPaths
{
    /// <summary>
    /// Lazy's default thread-safe mode runs the setup once even when threads read DataDirectory
    /// concurrently.
    /// </summary>
    private static readonly Lazy<string> Data = new(InitializeDataDirectory);

    public static string DataDirectory => Data.Value;

    private static string InitializeDataDirectory()
    {
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var path = Path.Combine(applicationData, "DorteRen");
        var legacyPath = Path.Combine(applicationData, "ZenroViaUploadGoogle");
        // Creating the folder first gives File.Copy an existing destination.
        Directory.CreateDirectory(path);
        if (Directory.Exists(legacyPath))
        {
            CopyLegacyData(legacyPath, path);
        }

        return path;
    }

    private static void CopyLegacyData(string source, string destination)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tokens.json",
            "transfers.json",
            "settings.json",
            "cloud-profiles.json"
        };
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            // Matches case-insensitively, so "Account-1.json" or "TOKENS.JSON" is also copied.
            if (names.Contains(name) || name.StartsWith("account-", StringComparison.OrdinalIgnoreCase))
            {
                var target = Path.Combine(destination, name);
                // Existing files are never overwritten, so later runs keep current data.
                if (!File.Exists(target))
                {
                    File.Copy(file, target);
                }
            }
        }
    }
}
