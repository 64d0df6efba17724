using System.Diagnostics;
using Launcher.Core.Configuration;
using Launcher.Core.Editor;
using Launcher.Core.Game;
using Launcher.Core.Logging;

namespace Launcher.Core.Tests;

public sealed class LoggingGameEditorTests
{
    [Fact]
    public async Task LoggerWritesLevelsAndRedactsEverySecret()
    {
        using var folder = new TempFolder();
        var logger = new LauncherLogger(folder.Path, "5.3.0");
        // Both the query-string token after "?" and the standalone token are redacted, while the
        // unrelated pair "b=1" is left alone.
        await logger.InfoAsync("a?token=x1&b=1 token=y2");
        await logger.WarningAsync("password=p3");
        await logger.ErrorAsync("falló", new InvalidOperationException("secret=s4 cerca"));

        // The log file is named after the local date, so this reads the file written today.
        var log = folder.Read(Path.Combine("Logs", $"launcher-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("[INFO] a?token=[REDACTADO]&b=1 token=[REDACTADO]", log);
        Assert.Contains("[WARN] password=[REDACTADO]", log);
        Assert.Contains("[ERROR] falló", log);
        Assert.Contains("InvalidOperationException: secret=[REDACTADO] cerca", log);
        // No secret value may survive anywhere in the file, including the exception text.
        foreach (var secret in new[] { "x1", "y2", "p3", "s4" }) Assert.DoesNotContain(secret, log);

        var report = await logger.CreateDiagnosticReportAsync();
        Assert.Contains("Launcher: 5.3.0", report);
        // The report is a header holding the version followed by the whole current log.
        Assert.EndsWith(log, report);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task GameStartsInItsFolderWithItsArgumentsAndBadExecutablesAreRefused()
    {
        using var game = new TempFolder();
        var script = game.Write("game.sh", "#!/bin/sh\necho \"$@\" > started.txt\n");
        // Without the execute bit the script could not be started as the game executable.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = new LauncherSettings { GameExecutable = "game.sh", GameArguments = "--server demo" };

        using (var process = await new GameLauncherService(game.Path, settings, new NullLauncherLogger()).StartAsync())
        {
            // The script writes started.txt in its working folder, so finding it there shows the
            // game started in the game folder.
            Assert.True(process.WaitForExit(10000));
        }
        // The arguments arrive as two words, which echo joins with one space.
        Assert.Equal("--server demo", game.Read("started.txt").Trim());

        settings.GameExecutable = "missing.exe";
        await Assert.ThrowsAsync<FileNotFoundException>(() => new GameLauncherService(game.Path, settings, new NullLauncherLogger()).StartAsync());
        // A path leaving the game folder is refused as invalid data, unlike a missing file inside
        // it.
        settings.GameExecutable = "../game.sh";
        await Assert.ThrowsAsync<InvalidDataException>(() => new GameLauncherService(game.Path, settings, new NullLauncherLogger()).StartAsync());
    }

    [Fact]
    public void CanvasMathScalesInEachModeAndMapsBack()
    {
        // Zoom 2 makes 1600 × 1200, centred in 1000 × 600: (1000 − 1600) / 2 = −300 and (600 −
        // 1200) / 2 = −300.
        Assert.Equal(new CanvasTransform(2, 2, -300, -300), CanvasMath.Calculate(1000, 600, 800, 600, ScaleMode.None, zoom: 2));
        // min(1000/800, 600/600) = 1 and the spare 200 pixels of width are split, giving an X
        // offset of 100.
        Assert.Equal(new CanvasTransform(1, 1, 100, 0), CanvasMath.Calculate(1000, 600, 800, 600, ScaleMode.Uniform));
        // max(1.25, 1) = 1.25 makes the height 750, which is cropped evenly: (600 − 750) / 2 =
        // −75.
        Assert.Equal(new CanvasTransform(1.25, 1.25, 0, -75), CanvasMath.Calculate(1000, 600, 800, 600, ScaleMode.UniformToFill));
        var stretch = CanvasMath.Calculate(1000, 600, 800, 300, ScaleMode.Stretch);
        Assert.Equal(new CanvasTransform(1.25, 2, 0, 0), stretch);
        // Mapping back divides by each axis scale: 500 / 1.25 = 400 and 300 / 2 = 150.
        Assert.Equal((400.0, 150.0), stretch.ToLogical(500, 300));
        // A zero-sized canvas gives the identity transform instead of dividing by zero.
        Assert.Equal(new CanvasTransform(1, 1, 0, 0), CanvasMath.Calculate(0, 600, 800, 600, ScaleMode.Uniform));
    }

    [Fact]
    public void ApplyAnchorMovesOrStretchesEachAxis()
    {
        var bounds = new BoundsDocument { X = 10, Y = 20, Width = 50, Height = 30 };
        static string Anchor(BoundsDocument value, LayoutAnchor anchor, int width, int height) => CanvasMath.ApplyAnchor(value, anchor, 100, 100, width, height).ToString();

        Assert.Equal("10, 20, 50 × 30", Anchor(bounds, LayoutAnchor.TopLeft, 200, 300));
        // The design size is 100 × 100, and Center moves by half the growth: 10 + 50 = 60 and 20 +
        // 100 = 120.
        Assert.Equal("60, 120, 50 × 30", Anchor(bounds, LayoutAnchor.Center, 200, 300));
        Assert.Equal("110, 220, 50 × 30", Anchor(bounds, LayoutAnchor.BottomRight, 200, 300));
        Assert.Equal("10, 20, 150 × 230", Anchor(bounds, LayoutAnchor.Stretch, 200, 300));
        // 50 + (0 − 100) would be negative, so the size is held at 1.
        Assert.Equal("10, 20, 1 × 30", Anchor(bounds, LayoutAnchor.StretchHorizontal, 0, 100));
        Assert.Equal("10, 20, 50 × 1", Anchor(bounds, LayoutAnchor.StretchVertical, 100, 0));
        // ApplyAnchor returns new bounds and leaves its input unchanged.
        Assert.Equal("10, 20, 50 × 30", bounds.ToString());
    }

    [Fact]
    public void SnapRoundsToTheGridThenAlignsEdgesAndCentres()
    {
        var other = new LayoutElement { Bounds = new BoundsDocument { X = 100, Y = 200, Width = 40, Height = 20 } };

        var grid = SnapService.Snap(new BoundsDocument { X = 13, Y = 27, Width = 10, Height = 10 }, [], 10, 0, out var noVertical, out _);
        Assert.Equal((10, 30), (grid.X, grid.Y));
        Assert.Empty(noVertical);

        // The left edge 143 lies 3 from the other element's right edge 140, within the threshold
        // of 4, and no Y edge is near.
        var edge = SnapService.Snap(new BoundsDocument { X = 143, Y = 0, Width = 10, Height = 10 }, [other], 1, 4, out var vertical, out var horizontal);
        Assert.Equal(140, edge.X);
        Assert.Equal([140], vertical);
        Assert.Empty(horizontal);

        // With grid 0 only alignment applies: centre 197 + 15 = 212 lies 2 from the other centre
        // 210, so Y becomes 195.
        var centre = SnapService.Snap(new BoundsDocument { X = 0, Y = 197, Width = 10, Height = 30 }, [other], 0, 2, out _, out var centreGuides);
        Assert.Equal(195, centre.Y);
        Assert.Equal([210], centreGuides);
    }

    [Fact]
    public void HistoryUndoesRedoesAndKeepsItsCapacity()
    {
        // The clone copies each list so later edits cannot change stored snapshots, and only two
        // undo steps are kept.
        var history = new SnapshotHistory<List<int>>(list => [.. list], capacity: 2);
        var state = new List<int> { 1 };
        history.Record(state); state = [1, 2];
        history.Record(state); state = [1, 2, 3];
        // The third record drops the oldest snapshot [1] to keep the capacity.
        history.Record(state); state = [1, 2, 3, 4];

        state = history.Undo(state);
        Assert.Equal([1, 2, 3], state);
        state = history.Redo(state);
        Assert.Equal([1, 2, 3, 4], state);
        // [1, 2] is the oldest snapshot kept, so undoing stops here.
        state = history.Undo(history.Undo(state));
        Assert.Equal([1, 2], state);
        Assert.False(history.CanUndo);
        // With nothing to undo, the given instance comes back unchanged.
        Assert.Same(state, history.Undo(state));

        // A new record discards the redo steps.
        history.Record(state);
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void CloneGivesAnIndependentLayout()
    {
        var layout = DefaultDocuments.Layout();
        var copy = JsonSupport.Clone(layout);
        copy.Elements[0].Bounds.X = 999;
        copy.Elements.RemoveAt(1);

        // The original keeps its default value and its element count.
        Assert.Equal(204, layout.Elements[0].Bounds.X);
        Assert.Equal(layout.Elements.Count - 1, copy.Elements.Count);
        Assert.Equal(layout.Elements[1].Action.Type, JsonSupport.Clone(layout).Elements[1].Action.Type);
    }
}
