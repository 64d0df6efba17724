/*
 * Declares the settings, layout and theme documents the launcher reads as JSON, along with
 * built-in defaults and the result types used when loading and validating them. Each document
 * class carries its own property defaults, and DefaultDocuments builds complete starting
 * documents, overriding some of those values. Layout elements share one class whose Type picks the
 * kind of control, and small private factories in DefaultDocuments fill the fields each kind sets.
 * LauncherConfigurationBundle groups one settings, layout and theme document with their folders,
 * and ValidationResult accumulates path-tagged issues.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Launcher.Core.Actions;

namespace Launcher.Core.Configuration;

/// <summary>
/// The property initializers are the values kept when a field is absent from the JSON;
/// DefaultDocuments.Settings replaces some of them, such as Version "5.3.0" instead of "5.0.0".
/// </summary>
public sealed class LauncherSettings
{
    public int SchemaVersion { get; set; } = 1;
    public string ServerName { get; set; } = "DrataLix";
    public string Version { get; set; } = "5.0.0";
    public string GameExecutable { get; set; } = "Main.exe";
    public string GameArguments { get; set; } = string.Empty;
    public string ManifestUrl { get; set; } = "https://launcher.game-server.example/LauncherUpdate/update.info";
    public string BaseDownloadUrl { get; set; } = "https://launcher.game-server.example/LauncherUpdate/";
    public List<string> Mirrors { get; set; } = [];
    public SocialLinks Social { get; set; } = new();
    public string NewsUrl { get; set; } = string.Empty;
    public int RequestTimeoutSeconds { get; set; } = 30;
    public int RetryCount { get; set; } = 3;
    public PatcherOptions Patcher { get; set; } = new();
    public string ActiveTheme { get; set; } = "Default";
    public string Language { get; set; } = "es";
    public WindowOptions Window { get; set; } = new();
}

public sealed class SocialLinks
{
    public string Website { get; set; } = "https://www.game-server.example/";
    public string Register { get; set; } = "https://www.game-server.example/";
    public string Discord { get; set; } = string.Empty;
    public string Facebook { get; set; } = string.Empty;
    public string Forum { get; set; } = string.Empty;
    public string Instagram { get; set; } = string.Empty;
    public string YouTube { get; set; } = string.Empty;
}

public sealed class PatcherOptions
{
    public string ManifestName { get; set; } = "update.info";
    public string VersionFileName { get; set; } = "update.version";
    public string ArchiveExtension { get; set; } = ".rar";
    public bool DirectFiles { get; set; } = true;
    public bool AllowLegacyHttp { get; set; }
    public bool CheckOnStartup { get; set; } = true;
    public bool VerifyAfterUpdate { get; set; } = true;
    public bool RequireSha256WhenPresent { get; set; } = true;
    /// <summary>
    /// 81920 bytes is 80 KiB; DefaultDocuments.Settings sets 128 * 1024 = 131072 instead.
    /// </summary>
    public int BufferSize { get; set; } = 81920;
    /// <summary>
    /// Sent as the "v" query of every download, so raising it makes caching servers serve fresh
    /// copies.
    /// </summary>
    public string CacheBufferVersion { get; set; } = "1";
}

public sealed class WindowOptions
{
    /// <summary>
    /// 1164×760 is three quarters of the 1552×1013 layout canvas (1013 × 0.75 = 759.75, rounded
    /// up), and the 931×608 minimum is about 60% of it, the same minimum CanvasDocument uses.
    /// </summary>
    public int Width { get; set; } = 1164;
    public int Height { get; set; } = 760;
    public int MinimumWidth { get; set; } = 931;
    public int MinimumHeight { get; set; } = 608;
    public bool AllowResize { get; set; } = true;
    public bool Borderless { get; set; } = true;
    public string Icon { get; set; } = "icon.ico";
    public bool AlwaysOnTop { get; set; }
    public bool ShowServerStatus { get; set; }
}

/// <summary>
/// Schema 1 is the version LayoutMigrationService.MigrateToCurrent writes; older files without
/// schemaVersion get theme, canvas and elements filled from these defaults.
/// </summary>
public sealed class LayoutDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string Theme { get; set; } = "Default";
    public CanvasDocument Canvas { get; set; } = new();
    public List<LayoutElement> Elements { get; set; } = [];
}

public sealed class CanvasDocument
{
    /// <summary>
    /// The default layout places every element inside this 1552×1013 space, with Uniform scaling
    /// and the same 931×608 minimum as WindowOptions.
    /// </summary>
    public int Width { get; set; } = 1552;
    public int Height { get; set; } = 1013;
    public ScaleMode ScaleMode { get; set; } = ScaleMode.Uniform;
    public string Background { get; set; } = "background.png";
    /// <summary>
    /// Null means no rectangle is given for the background image; the default layout sets it to the
    /// full 0, 0, 1552 × 1013.
    /// </summary>
    public BoundsDocument? BackgroundBounds { get; set; }
    public bool AllowResize { get; set; } = true;
    public int MinimumWidth { get; set; } = 931;
    public int MinimumHeight { get; set; } = 608;
}

/// <summary>
/// One class covers every element kind; Type selects the kind, and the DefaultDocuments factories
/// set different subsets of these fields, leaving the rest at the defaults here.
/// </summary>
public sealed class LayoutElement
{
    public string Id { get; set; } = string.Empty;
    public LayoutElementType Type { get; set; }
    public BoundsDocument Bounds { get; set; } = new();
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public LayoutAnchor Anchor { get; set; }
    public int ZIndex { get; set; }
    public LauncherAction Action { get; set; } = new();
    public ElementStates States { get; set; } = new();
    public string Tooltip { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public BoundsDocument? SourceBounds { get; set; }
    public bool Loop { get; set; } = true;
    public bool AutoPlay { get; set; } = true;
    public bool Muted { get; set; } = true;
    public FontDocument Font { get; set; } = new();
    public string Color { get; set; } = "#FFFFFFFF";
    public string BackgroundColor { get; set; } = "#00000000";
    public string IconColor { get; set; } = "#FFE73343";
    public string Subtitle { get; set; } = string.Empty;
    public double Opacity { get; set; } = 1;
    public TextAlignment Alignment { get; set; } = TextAlignment.MiddleLeft;
    public bool Locked { get; set; }
    public MediaFit MediaFit { get; set; }
    public WidgetIcon Icon { get; set; }
    public WidgetVariant WidgetVariant { get; set; }
    /// <summary>
    /// Null by default; the default cancel label sets it to a comma-separated list of update state
    /// names.
    /// </summary>
    public string? VisibleWhenState { get; set; }
}

/// <summary>
/// ExpandableObjectConverter lets a property grid unfold X, Y, Width and Height, while ToString
/// gives the collapsed summary, e.g. the defaults show as "0, 0, 100 × 30".
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class BoundsDocument
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 100;
    public int Height { get; set; } = 30;

    /// <summary>
    /// Returns a separate instance, so changing the copy leaves this one untouched; all four fields
    /// are plain ints.
    /// </summary>
    public BoundsDocument Clone() => new() { X = X, Y = Y, Width = Width, Height = Height };
    public override string ToString() => $"{X}, {Y}, {Width} × {Height}";
}

/// <summary>
/// One image name per interaction state; the ImageButton factory puts the same file in all four.
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class ElementStates
{
    public string Normal { get; set; } = string.Empty;
    public string Hover { get; set; } = string.Empty;
    public string Pressed { get; set; } = string.Empty;
    public string Disabled { get; set; } = string.Empty;
    public override string ToString() => "Normal / Hover / Pressed / Disabled";
}

[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class FontDocument
{
    public string Family { get; set; } = "Segoe UI";
    public float Size { get; set; } = 9;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    /// <summary>
    /// The 0.# format drops a zero fraction, so the default shows "Segoe UI, 9 pt" and a size of
    /// 10.5 shows "Segoe UI, 10.5 pt".
    /// </summary>
    public override string ToString() => $"{Family}, {Size:0.#} pt";
}

/// <summary>
/// The four dictionaries built here compare keys ignoring case, so Colors["Text"] finds a "text"
/// entry; DefaultDocuments.Theme builds its own dictionaries with the same comparer.
/// </summary>
public sealed class ThemeDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "Default";
    public string Author { get; set; } = "Migración Launcher Webzen";
    public string Version { get; set; } = "1.0.0";
    public string AssetFolder { get; set; } = ".";
    public Dictionary<string, string> Colors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ThemeFont> Fonts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> Opacities { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Sounds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public BorderOptions Borders { get; set; } = new();
}

public sealed class ThemeFont
{
    public string Family { get; set; } = "Segoe UI";
    public float Size { get; set; } = 9;
    public bool Bold { get; set; }
}

public sealed class BorderOptions
{
    public int Radius { get; set; }
    public int Width { get; set; }
    public string Color { get; set; } = "#00000000";
    public bool Shadow { get; set; }
    public int ShadowSize { get; set; }
    public string ShadowColor { get; set; } = "#80000000";
}

/// <summary>
/// Each method returns a newly built object graph, so callers can edit the result without changing
/// later defaults.
/// </summary>
public static class DefaultDocuments
{
    /// <summary>
    /// Values here take precedence over the property initializers; fields not set, such as Mirrors,
    /// Instagram and YouTube, keep those initializer values.
    /// </summary>
    public static LauncherSettings Settings() => new()
    {
        ServerName = "DrataLix",
        Version = "5.3.0",
        GameExecutable = "Main.exe",
        ManifestUrl = "https://launcher.game-server.example/LauncherUpdate/update.info",
        BaseDownloadUrl = "https://launcher.game-server.example/LauncherUpdate/",
        NewsUrl = string.Empty,
        Social = new SocialLinks
        {
            Website = "https://www.game-server.example/",
            Register = "https://www.game-server.example/",
            Discord = string.Empty,
            Facebook = string.Empty,
            Forum = string.Empty
        },
        Patcher = new PatcherOptions
        {
            ManifestName = "update.info",
            VersionFileName = "update.version",
            DirectFiles = true,
            CheckOnStartup = true,
            VerifyAfterUpdate = true,
            AllowLegacyHttp = false,
            RequireSha256WhenPresent = true,
            BufferSize = 128 * 1024
        },
        Window = new WindowOptions
        {
            Width = 1164,
            Height = 760,
            MinimumWidth = 931,
            MinimumHeight = 608,
            AllowResize = true,
            Borderless = true,
            Icon = "icon.ico"
        }
    };

    /// <summary>
    /// Color keys such as "text" and "accent" and font keys "default" and "title" are the names
    /// this theme supplies; lookups ignore case because of the comparer passed.
    /// </summary>
    public static ThemeDocument Theme() => new()
    {
        Name = "Default",
        Author = "Diseño PRILANO azul para DrataLix",
        Version = "5.3.0",
        AssetFolder = ".",
        Colors = new(StringComparer.OrdinalIgnoreCase)
        {
            ["text"] = "#FFD8F5FF",
            ["mutedText"] = "#FF86BFD8",
            ["accent"] = "#FF43DFFF",
            ["accentHover"] = "#FFB4F5FF",
            ["progressTrack"] = "#33061C31",
            ["progressFill"] = "#FF51E7FF"
        },
        Fonts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["default"] = new() { Family = "Segoe UI", Size = 9 },
            ["title"] = new() { Family = "Georgia", Size = 15, Bold = true }
        },
        Opacities = new(StringComparer.OrdinalIgnoreCase) { ["panel"] = .94, ["muted"] = .75 },
        Borders = new()
        {
            Radius = 18,
            Width = 1,
            Color = "#AA59D9FF",
            Shadow = true,
            ShadowSize = 14,
            ShadowColor = "#A0001022"
        }
    };

    // El diseño fija el mapa completo de 931×608 a 1552×1013.
    // Conserva aspecto, posición y coordenadas de todos los controles.
    public static LayoutDocument Layout()
    {
        var layout = new LayoutDocument { Theme = "Default" };
        // BackgroundBounds equals the full canvas rectangle 0, 0, 1552 × 1013, and the 931×608
        // minimum matches WindowOptions.
        layout.Canvas = new CanvasDocument
        {
            Width = 1552,
            Height = 1013,
            ScaleMode = ScaleMode.Uniform,
            Background = "background.png",
            BackgroundBounds = Bounds(0, 0, 1552, 1013),
            AllowResize = true,
            MinimumWidth = 931,
            MinimumHeight = 608
        };

        // Each entry's position is in 1552×1013 canvas units. Stacking comes from the factories:
        // labels 35, progress bars 40, the cancel label 65, image buttons 80, icon buttons 100.
        // totalProgress takes the 249×19 region of barra.png for an 895×19 element, while
        // fileProgress has no image and so gets the "#22000000" background. playButton starts
        // disabled. websiteButton and accountButton take background.png with source bounds equal
        // to their own bounds, e.g. 1347, 322, 69 × 57, so each uses the part of the background
        // beneath it.
        layout.Elements =
        [
            Label("statusText", 204, 688, 780, 45, "Preparando DrataLix...", 14, TextAlignment.MiddleLeft),
            Progress("totalProgress", 153, 742, 895, 19, "barra.png", Bounds(0, 0, 249, 19)),
            Label("fileProgressText", 146, 774, 410, 35, "Comprobando archivos...", 12, TextAlignment.MiddleLeft),
            Label("totalProgressText", 745, 774, 245, 35, "0 MB de 0 MB (0%)", 12, TextAlignment.MiddleRight),
            Label("percentText", 805, 810, 240, 27, "PROGRESO 0%", 9, TextAlignment.MiddleRight),
            Progress("fileProgress", 153, 814, 500, 5),
            ImageButton("optionsButton", 1146, 659, 261, 47, "setting.png", Bounds(0, 0, 261, 47), LauncherActionType.OpenOptions),
            ImageButton("playButton", 998, 714, 488, 147, "start.png", Bounds(0, 0, 488, 147), LauncherActionType.PlayGame, enabled: false),
            IconButton("minimizeButton", 1292, 211, 54, 54, WidgetIcon.Minimize, LauncherActionType.Minimize, "#FFD8F5FF"),
            IconButton("closeButton", 1356, 211, 54, 54, WidgetIcon.Close, LauncherActionType.Close, "#FFFF7180"),
            ImageButton("websiteButton", 1347, 322, 69, 57, "background.png", Bounds(1347, 322, 69, 57), LauncherActionType.OpenWebsite),
            ImageButton("accountButton", 1347, 547, 69, 57, "background.png", Bounds(1347, 547, 69, 57), LauncherActionType.OpenRegister),
            ActionLabel(
                "cancelUpdateButton", 1180, 873, 128, 30, "CANCELAR",
                LauncherActionType.CancelUpdate,
                visibleWhenState: "checking,downloading,verifying,extracting,repairing")
        ];
        return layout;
    }

    /// <summary>
    /// ZIndex 80 and Enabled true by default; among the defaults only playButton passes false.
    /// </summary>
    private static LayoutElement ImageButton(
        string id,
        int x,
        int y,
        int width,
        int height,
        string source,
        BoundsDocument sourceBounds,
        LauncherActionType action,
        bool enabled = true) =>
        new()
        {
            Id = id,
            Type = LayoutElementType.ImageButton,
            Bounds = Bounds(x, y, width, height),
            SourceBounds = sourceBounds,
            ZIndex = 80,
            Enabled = enabled,
            Action = new LauncherAction { Type = action },
            States = new ElementStates { Normal = source, Hover = source, Pressed = source, Disabled = source }
        };

    /// <summary>
    /// Built as a Widget with the IconOnly variant and a fixed dark background; the tooltip is the
    /// enum name, so the close button's tooltip is "Close".
    /// </summary>
    private static LayoutElement IconButton(
        string id,
        int x,
        int y,
        int width,
        int height,
        WidgetIcon icon,
        LauncherActionType action,
        string iconColor) =>
        new()
        {
            Id = id,
            Type = LayoutElementType.Widget,
            Bounds = Bounds(x, y, width, height),
            ZIndex = 100,
            Action = new LauncherAction { Type = action },
            Tooltip = action.ToString(),
            Icon = icon,
            WidgetVariant = WidgetVariant.IconOnly,
            IconColor = iconColor,
            BackgroundColor = "#FF031D32"
        };

    /// <summary>
    /// Sets no Action, so the element keeps the class default new LauncherAction; text is Georgia
    /// italic at the given size on background "#00000000".
    /// </summary>
    private static LayoutElement Label(
        string id,
        int x,
        int y,
        int width,
        int height,
        string text,
        float size,
        TextAlignment alignment) =>
        new()
        {
            Id = id,
            Type = LayoutElementType.Label,
            Bounds = Bounds(x, y, width, height),
            ZIndex = 35,
            Text = text,
            Font = new FontDocument { Family = "Georgia", Size = size, Italic = true },
            Color = "#FFD8F5FF",
            BackgroundColor = "#00000000",
            Alignment = alignment
        };

    /// <summary>
    /// Same Label type but with an Action, bold 8 pt Segoe UI, centred text and an optional state
    /// filter; used only for cancelUpdateButton, whose filter names five update states.
    /// </summary>
    private static LayoutElement ActionLabel(
        string id,
        int x,
        int y,
        int width,
        int height,
        string text,
        LauncherActionType action,
        string? visibleWhenState = null) =>
        new()
        {
            Id = id,
            Type = LayoutElementType.Label,
            Bounds = Bounds(x, y, width, height),
            ZIndex = 65,
            Action = new LauncherAction { Type = action },
            Text = text,
            Font = new FontDocument { Family = "Segoe UI", Size = 8, Bold = true },
            Color = "#CC8FE8FF",
            BackgroundColor = "#3305182A",
            Alignment = TextAlignment.MiddleCenter,
            VisibleWhenState = visibleWhenState
        };

    /// <summary>
    /// Chooses the background from the source: an empty or whitespace source, as for fileProgress,
    /// gives "#22000000"; a named image such as barra.png gives "#00000000".
    /// </summary>
    private static LayoutElement Progress(
        string id,
        int x,
        int y,
        int width,
        int height,
        string source = "",
        BoundsDocument? sourceBounds = null) =>
        new()
        {
            Id = id,
            Type = LayoutElementType.ProgressBar,
            Bounds = Bounds(x, y, width, height),
            ZIndex = 40,
            Source = source,
            SourceBounds = sourceBounds,
            BackgroundColor = string.IsNullOrWhiteSpace(source) ? "#22000000" : "#00000000",
            Color = "#FF51E7FF"
        };

    /// <summary>
    /// Shared by Layout and every factory; each call builds a new rectangle, so no two elements
    /// share one.
    /// </summary>
    private static BoundsDocument Bounds(int x, int y, int width, int height) =>
        new() { X = x, Y = y, Width = width, Height = height };
}

/// <summary>
/// All documents and both roots must be set at construction and are init-only afterwards; only
/// Warnings may be omitted, defaulting to an empty list.
/// </summary>
public sealed class LauncherConfigurationBundle
{
    public required string DataRoot { get; init; }
    public required string ThemeRoot { get; init; }
    public required LauncherSettings Settings { get; init; }
    public required LayoutDocument Layout { get; init; }
    public required ThemeDocument Theme { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// ToString joins path and message with a colon, e.g. Path "canvas.width" and Message "must be
/// positive" give "canvas.width: must be positive".
/// </summary>
public sealed record ValidationIssue(string Path, string Message)
{
    public override string ToString() => $"{Path}: {Message}";
}

/// <summary>
/// Starts valid and becomes invalid after the first Add or a non-empty AddRange; issues keep
/// insertion order and duplicates are kept.
/// </summary>
public sealed class ValidationResult
{
    private readonly List<ValidationIssue> _issues = [];
    /// <summary>
    /// Issues is a read-only view of the same list, so it reflects later additions.
    /// </summary>
    public IReadOnlyList<ValidationIssue> Issues => _issues;
    public bool IsValid => _issues.Count == 0;
    public void Add(string path, string message) => _issues.Add(new ValidationIssue(path, message));
    public void AddRange(IEnumerable<ValidationIssue> issues) => _issues.AddRange(issues);
}
