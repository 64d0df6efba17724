/*
 * Tests configuration loading and its fallbacks, atomic saving with a .bak backup, client-root
 * discovery and path safety. Each test works in its own TempFolder, disposed by using. The loader
 * tests write JSON files and then assert on the bundle's values and on the wording of its
 * warnings.
 */
using System.Text.Json;
using Launcher.Core.Configuration;

namespace Launcher.Core.Tests;

public sealed class ConfigurationTests
{
    /// <summary>
    /// Test files are serialized with the library's own JsonSupport options rather than the
    /// serializer defaults.
    /// </summary>
    private static string Json<T>(T value) => JsonSerializer.Serialize(value, JsonSupport.CreateOptions());

    private static string LayoutPath(TempFolder data) => Path.Combine(data.Path, "Themes", "Default", "layout.json");

    [Fact]
    public async Task LoadBundleReadsValidFilesAndFallsBackToDefaultsOnAnEmptyFolder()
    {
        using var data = new TempFolder();
        var settings = DefaultDocuments.Settings();
        settings.ServerName = "Prueba";
        var layout = DefaultDocuments.Layout();
        // Dropping one element makes the count differ from the defaults, so the count assertion
        // proves the file was actually read.
        layout.Elements.RemoveAt(0);
        data.Write("launcher.settings.json", Json(settings));
        data.Write("Themes/Default/theme.json", Json(DefaultDocuments.Theme()));
        data.Write("Themes/Default/layout.json", Json(layout));

        var bundle = await new ConfigLoader().LoadBundleAsync(data.Path);
        Assert.Empty(bundle.Warnings);
        Assert.Equal("Prueba", bundle.Settings.ServerName);
        Assert.Equal(layout.Elements.Count, bundle.Layout.Elements.Count);
        Assert.Equal(Path.Combine(data.Path, "Themes", "Default"), bundle.ThemeRoot);

        using var empty = new TempFolder();
        var defaults = await new ConfigLoader().LoadBundleAsync(empty.Path);
        // The empty folder holds none of the three files written above, and the test expects three
        // warnings about falling back to defaults.
        Assert.Equal(3, defaults.Warnings.Count(warning => warning.Contains("predeterminado")));
        Assert.Equal(DefaultDocuments.Layout().Elements.Count, defaults.Layout.Elements.Count);
    }

    [Fact]
    public async Task ABadLayoutFallsBackToItsLastValidCopy()
    {
        using var data = new TempFolder();
        var lastValid = DefaultDocuments.Layout();
        // The last valid copy keeps a single element, so Assert.Single tells it apart from the
        // default layout.
        lastValid.Elements.RemoveRange(1, lastValid.Elements.Count - 1);
        data.Write("Themes/Default/layout.json.last-valid.json", Json(lastValid));
        // An empty id fails ConfigValidator's id check, which triggers the fallback to the last
        // valid copy.
        data.Write("Themes/Default/layout.json", "{ \"schemaVersion\": 1, \"elements\": [ { \"id\": \"\" } ] }");

        var bundle = await new ConfigLoader().LoadBundleAsync(data.Path);

        Assert.Single(bundle.Layout.Elements);
        Assert.Contains(bundle.Warnings, warning => warning.Contains("último diseño válido"));
    }

    [Fact]
    public async Task AnOldLayoutIsMigratedAndANonIntegerVersionFallsBack()
    {
        using var data = new TempFolder();
        // This layout has no schemaVersion and a trailing comma. The test expects it to load as a
        // migrated layout with a 1552-wide canvas and no layout warning.
        data.Write("Themes/Default/layout.json", "{ \"elements\": [ { \"id\": \"solo\", \"type\": \"label\" } ], }");
        var migrated = await new ConfigLoader().LoadBundleAsync(data.Path);
        Assert.Equal("solo", Assert.Single(migrated.Layout.Elements).Id);
        Assert.Equal(1552, migrated.Layout.Canvas.Width);
        Assert.DoesNotContain(migrated.Warnings, warning => warning.Contains("layout"));

        // A quoted "1" and 1.5 are both refused as the version 1 integer, so defaults load and a
        // schemaVersion warning appears.
        foreach (var version in new[] { "\"1\"", "1.5" })
        {
            data.Write("Themes/Default/layout.json", $"{{ \"schemaVersion\": {version}, \"elements\": [] }}");
            var bundle = await new ConfigLoader().LoadBundleAsync(data.Path);
            Assert.Equal(DefaultDocuments.Layout().Elements.Count, bundle.Layout.Elements.Count);
            Assert.Contains(bundle.Warnings, warning => warning.Contains("schemaVersion"));
        }
    }

    [Fact]
    public async Task SettingsWithAThemeNameOutsideThemesAreRefused()
    {
        using var data = new TempFolder();
        var settings = DefaultDocuments.Settings();
        // "../Otro" fails IsSafeSingleSegment, and the loader is expected to reset the theme to
        // "Default".
        settings.ActiveTheme = "../Otro";
        data.Write("launcher.settings.json", Json(settings));

        var bundle = await new ConfigLoader().LoadBundleAsync(data.Path);

        Assert.Equal("Default", bundle.Settings.ActiveTheme);
        Assert.Equal(Path.Combine(data.Path, "Themes", "Default"), bundle.ThemeRoot);
        Assert.Contains(bundle.Warnings, warning => warning.Contains("activeTheme"));
    }

    [Fact]
    public async Task SaveKeepsThePreviousFileInBakAndNeverWritesAnInvalidDocument()
    {
        using var data = new TempFolder();
        var path = Path.Combine(data.Path, "launcher.settings.json");
        var settings = DefaultDocuments.Settings();
        // The first save creates the file and the second moves the first content into .bak, as the
        // next two asserts show.
        await AtomicFile.SaveJsonAsync(path, settings, ConfigValidator.Validate);
        settings.ServerName = "Segundo";
        await AtomicFile.SaveJsonAsync(path, settings, ConfigValidator.Validate);
        Assert.Contains("Segundo", data.Read("launcher.settings.json"));
        Assert.DoesNotContain("Segundo", data.Read("launcher.settings.json.bak"));

        settings.RetryCount = -1;
        // RetryCount -1 fails ConfigValidator.Validate, so the save throws. The two-file count
        // shows that the file and .bak are untouched and no other file is left behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => AtomicFile.SaveJsonAsync(path, settings, ConfigValidator.Validate));
        Assert.Contains("Segundo", data.Read("launcher.settings.json"));
        Assert.Equal(2, Directory.GetFiles(data.Path).Length);

        // Restoring brings back the first save, which lacks "Segundo".
        AtomicFile.RestoreBackup(path);
        Assert.DoesNotContain("Segundo", data.Read("launcher.settings.json"));
    }

    [Fact]
    public void ClientRootIsFoundFromANestedFolder()
    {
        using var client = new TempFolder();
        client.Write("Main.exe", "main");
        // The start folder sits two levels below the folder that holds Main.exe.
        var nested = Directory.CreateDirectory(Path.Combine(client.Path, "Launcher", "bin")).FullName;

        Assert.Equal(client.Path, ClientRootResolver.Resolve(nested, "Main.exe"));
        // Allowing only one parent level stops short of the client root, and the error message is
        // expected to name the start folder.
        var error = Assert.Throws<FileNotFoundException>(() => ClientRootResolver.Resolve(nested, "Main.exe", maximumParentLevels: 1));
        Assert.Contains(nested, error.Message);
    }

    [Fact]
    public void SafePathValidatorRefusesPathsThatLeaveTheRoot()
    {
        Assert.True(SafePathValidator.IsSafeRelativePath("Data/Local/a.bmd"));
        Assert.False(SafePathValidator.IsSafeRelativePath("Data/../../a.bmd"));
        Assert.False(SafePathValidator.IsSafeRelativePath("/etc/passwd"));
        Assert.False(SafePathValidator.IsSafeRelativePath("\\Windows\\a.dll"));
        // "C:a.dll" is drive-relative and not rooted on every platform, so the colon check is what
        // refuses it.
        Assert.False(SafePathValidator.IsSafeRelativePath("C:a.dll"));
        Assert.False(SafePathValidator.IsSafeSingleSegment("Themes/Default"));
        // The ".." segment is refused by IsSafeRelativePath before the prefix comparison is ever
        // reached.
        Assert.Throws<InvalidDataException>(() => SafePathValidator.ResolveUnderRoot("/tmp/game", "../game2/a.txt"));
        // Forward slashes in the relative path come back joined with the platform's own separator.
        Assert.Equal(Path.Combine("/tmp/game", "Data", "a.txt"), SafePathValidator.ResolveUnderRoot("/tmp/game", "Data/a.txt"));
    }
}
