/*
 * A WinForms window that turns a chosen folder into a publishable update: it builds update.info in
 * that folder through DirectUpdateInfoBuilder, then increments update.version beside it. The
 * folder defaults to the executable's directory, and the user can add extra exclusion patterns. On
 * Generate, GenerateAsync validates the path, locks both buttons, relays builder progress to the
 * bar and summary label, and unlocks them in a finally block. The version file is touched only
 * after the build returns without throwing, which matches the upload order shown to the user.
 */
using Launcher.Core.Update;

namespace DrataLix.UpdateInfoGenerator;

internal sealed class GeneratorForm : Form
{
    private static readonly Color Background = Color.FromArgb(7, 20, 40);
    private static readonly Color Card = Color.FromArgb(13, 39, 70);
    private static readonly Color Accent = Color.FromArgb(17, 192, 244);

    private readonly TextBox _root;
    private readonly TextBox _exclusions;
    private readonly ProgressBar _progress;
    private readonly Label _summary;
    private readonly Button _generate;
    private readonly Button _browse;
    /// <summary>
    /// Exists only while GenerateAsync runs. Its token goes to both the builder and the version
    /// increment, and the finally block disposes it and resets it to null.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public GeneratorForm()
    {
        _root = new TextBox { Dock = DockStyle.Fill };
        _exclusions = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
            Text = "# Exclusiones adicionales (las internas se aplican siempre)"
        };
        _progress = new ProgressBar { Dock = DockStyle.Fill };
        _summary = new Label { Dock = DockStyle.Fill, Text = "Escanea la carpeta y crea un update.info cifrado compatible.", ForeColor = Color.FromArgb(175, 218, 240), TextAlign = ContentAlignment.MiddleLeft };
        _generate = Button("GENERAR UPDATE.INFO", Accent);
        _browse = Button("EXAMINAR…", Color.FromArgb(31, 85, 124));
        Text = "DrataLix · UpdateBuilder";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 530);
        MinimumSize = new Size(680, 480);
        BackColor = Background;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        // Trims the trailing separator that BaseDirectory carries, so "C:\App\" is shown as
        // "C:\App".
        _root.Text = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        StyleTextBox(_root); StyleTextBox(_exclusions);

        Controls.Add(BuildLayout());
        _browse.Click += Browse;
        // ConfigureAwait(true) resumes on the UI thread, which the code after each await needs
        // because it touches controls. GenerateAsync catches its own exceptions, so none escape
        // this lambda.
        _generate.Click += async (_, _) => await GenerateAsync().ConfigureAwait(true);
    }

    private Control BuildLayout()
    {
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3, BackColor = Background };
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        page.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "DRATALIX  ·  UPDATE.INFO", Font = new Font("Segoe UI Semibold", 20F), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        // Column 1 is a fixed 120 px and holds only the browse button. Row 3 is the only
        // percentage row, so resizing the window grows just the exclusions box.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 7, BackColor = Card };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 47)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        panel.Controls.Add(Caption("CARPETA A PUBLICAR · por defecto, donde está UpdateBuilder.exe"), 0, 0); panel.SetColumnSpan(panel.GetControlFromPosition(0,0), 2);
        panel.Controls.Add(_root, 0, 1); _browse.Dock = DockStyle.Fill; panel.Controls.Add(_browse, 1, 1);
        panel.Controls.Add(Caption("EXCLUSIONES · una por línea, admite * y ?"), 0, 2); panel.SetColumnSpan(panel.GetControlFromPosition(0,2),2);
        panel.Controls.Add(_exclusions, 0, 3); panel.SetColumnSpan(_exclusions, 2);
        _generate.Dock = DockStyle.Fill; panel.Controls.Add(_generate, 0, 4); panel.SetColumnSpan(_generate,2);
        panel.Controls.Add(_summary, 0, 5); panel.SetColumnSpan(_summary,2);
        panel.Controls.Add(_progress, 0, 6); panel.SetColumnSpan(_progress,2);
        page.Controls.Add(panel, 0, 1);
        page.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Suba los archivos, luego update.info y SIEMPRE update.version al final.", ForeColor = Color.FromArgb(141,196,224), TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
        return page;
    }

    private async Task GenerateAsync()
    {
        string clientRoot;
        try
        {
            // Trim runs before GetFullPath, so surrounding spaces never become part of the path.
            // An empty box makes GetFullPath throw, and a relative entry resolves against the
            // current directory. Both the exception and a missing folder end in ShowError, before
            // any state is changed.
            clientRoot = Path.GetFullPath(_root.Text.Trim());
            if (!Directory.Exists(clientRoot)) throw new DirectoryNotFoundException("La carpeta seleccionada no existe.");
            _root.Text = clientRoot;
        }
        catch (Exception exception) { ShowError(exception.Message); return; }

        _cancellation = new CancellationTokenSource();
        // Disabling both buttons during the awaits prevents a second click from starting an
        // overlapping run or switching folders mid-build.
        _generate.Enabled = false; _browse.Enabled = false; _progress.Value = 0;
        try
        {
            var builder = new DirectUpdateInfoBuilder();
            builder.ProgressChanged += (_, progress) =>
            {
                // ProgressChanged may be raised off the UI thread. BeginInvoke posts Report to the
                // UI thread without making the builder wait for it.
                if (InvokeRequired) BeginInvoke(new Action(() => Report(progress)));
                else Report(progress);
            };
            var infoFile = Path.Combine(clientRoot, "update.info");
            // The typed text is parsed here, and the result goes to the builder together with
            // update.info's own path.
            var exclusions = UpdateFileFilter.ParsePatterns(_exclusions.Text);
            var entries = await builder.BuildAsync(clientRoot, infoFile, exclusions, _cancellation.Token).ConfigureAwait(true);
            // Runs only after BuildAsync completes, so a failed or thrown build leaves the
            // existing version number unchanged.
            var version = await UpdateVersionFile.IncrementAsync(Path.Combine(clientRoot, "update.version"), _cancellation.Token).ConfigureAwait(true);
            // Fills the bar explicitly, whatever the last progress report showed.
            _progress.Value = 100;
            _summary.Text = $"LISTO · UPDATE #{version:N0} · {entries.Count:N0} archivo(s).";
            _summary.ForeColor = Color.FromArgb(108, 239, 198);
            MessageBox.Show(this, $"Update #{version:N0} generado correctamente.\n\n" +
                "1. Suba los archivos y carpetas del cliente.\n" +
                "2. Suba update.info.\n3. Suba update.version AL FINAL para habilitar el update.",
                "Publicación lista", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) { ShowError(exception.Message); }
        finally { _cancellation.Dispose(); _cancellation = null; _generate.Enabled = true; _browse.Enabled = true; }
    }

    private void Report(DirectBuildProgress progress)
    {
        // A zero total yields 0 and avoids dividing by zero. Otherwise the division is integer, so
        // 37 of 150 gives 3700 / 150 = 24. The clamp keeps the value within the bar's 0–100 range.
        _progress.Value = progress.Total == 0
            ? 0
            : Math.Clamp(progress.Completed * 100 / progress.Total, 0, 100);
        _summary.Text = $"{progress.Completed:N0}/{progress.Total:N0}  {progress.RelativePath}";
    }

    private void Browse(object? sender, EventArgs eventArgs)
    {
        using var dialog = new FolderBrowserDialog { Description = "Seleccione la carpeta que subirá a LauncherUpdate" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Normalizes the selected folder in the same way as the startup default and GenerateAsync
        // do.
        try { _root.Text = Path.GetFullPath(dialog.SelectedPath); }
        catch (Exception exception) { ShowError(exception.Message); }
    }

    private void ShowError(string message) =>
        MessageBox.Show(this, message, "DrataLix UpdateBuilder", MessageBoxButtons.OK, MessageBoxIcon.Error);

    private static Label Caption(string text) => new() { Dock = DockStyle.Fill, Text = text, ForeColor = Color.FromArgb(157,214,242), TextAlign = ContentAlignment.BottomLeft };
    private static void StyleTextBox(TextBox textBox) { textBox.BackColor = Color.FromArgb(6,25,48); textBox.ForeColor = Color.White; textBox.BorderStyle = BorderStyle.FixedSingle; }
    private static Button Button(string text, Color color)
    {
        // The flat style, together with a zero border size on the next line, makes the back colour
        // the button's only visible outline.
        var button = new Button { Text = text, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(8,3,0,3) };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
