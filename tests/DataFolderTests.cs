using System.Runtime.CompilerServices;

namespace DorteRen.Tests;

public class DataFolderTests
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "dorteren-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// AppPaths computes the data folder once a process, so the legacy folder is laid out, and
    /// LocalApplicationData pointed at it, before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void LayOut()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(Root, "ZenroViaUploadGoogle")).FullName;
        foreach (var name in new[] { "tokens.json", "account-1.json", "other.txt", "settings.json" }) File.WriteAllText(Path.Combine(legacy, name), name);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "DorteRen")).FullName, "settings.json"), "kept");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    [Fact]
    public void DataDirectoryTakesOverLegacyFiles()
    {
        var dir = AppPaths.DataDirectory;
        Assert.Equal(Path.Combine(Root, "DorteRen"), dir);
        Assert.True(File.Exists(Path.Combine(dir, "tokens.json")));
        Assert.True(File.Exists(Path.Combine(dir, "account-1.json")));
        Assert.False(File.Exists(Path.Combine(dir, "other.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "settings.json")));
    }
}
