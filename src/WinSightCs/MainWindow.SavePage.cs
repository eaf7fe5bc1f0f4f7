/*
 * Builds the Save page of the main window and runs its exports. The page is a set of cards, and
 * each card's button calls one export routine. A checkbox, shown only in pro mode, asks for
 * identifiers to be included. Most export routines follow the same order: confirm a sensitive
 * export if one was requested, ask for a path through a save dialog that remembers the last
 * folder, build a fresh report snapshot, write the format, then show a success or failure message
 * box. The support bundle zips several formats from a temporary folder, and the comparison diffs
 * an older JSON snapshot against the current one. Helpers also turn SMART disk-life JSON into
 * display rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text.Json;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight;

public partial class MainWindow : Window
{
    /// <summary>
    /// Accepts a single object, which gives one row, or an array, which gives one row per element;
    /// any other root kind gives an empty list. Null, empty or malformed JSON throws inside the
    /// try, is logged as a warning, and returns the rows collected so far. For example, in an array
    /// of an object followed by a number, TryGetProperty throws on the number, so the first row is
    /// kept and the rest are dropped.
    /// </summary>
    private List<DiskLifeRow> ParseDiskLifeRows(string json)
    {
        var rows = new List<DiskLifeRow>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                rows.Add(ParseSingleDiskLife(doc.RootElement));
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray()) rows.Add(ParseSingleDiskLife(el));
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("SMART disk-life JSON could not be parsed: " + ex.Message);
        }

        return rows;
    }

    /// <summary>
    /// Wear is read from NVMePercentUsed and falls back to Wear when that is missing, null or
    /// blank. A blank FriendlyName becomes the label "Disk" so the row still has a name.
    /// </summary>
    private static DiskLifeRow ParseSingleDiskLife(JsonElement el)
    {
        string name = TryGetString(el, "FriendlyName");
        string used = TryGetString(el, "NVMePercentUsed");
        if (string.IsNullOrWhiteSpace(used))
            used = TryGetString(el, "Wear");
        string life = TryGetString(el, "PercentLifeRemaining");
        return new DiskLifeRow
        {
            Disk = string.IsNullOrWhiteSpace(name) ? "Disk" : name,
            Used = FormatPercent(used),
            Life = FormatPercent(life)
        };
    }

    /// <summary>
    /// A missing property or a JSON null gives an empty string, which FormatPercent later shows as
    /// "N/A". Numbers keep their raw JSON text, so 12.50 stays "12.50" until it is formatted.
    /// </summary>
    private static string TryGetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var val)) return string.Empty;
        return val.ValueKind switch
        {
            JsonValueKind.String => val.GetString() ?? string.Empty,
            JsonValueKind.Number => val.ToString(),
            JsonValueKind.Null => string.Empty,
            _ => val.ToString()
        };
    }

    private static string FormatPercent(string input)
    {
        // Blank input here includes every missing or null property that TryGetString returned as
        // empty.
        if (string.IsNullOrWhiteSpace(input)) return "N/A";
        // JSON numbers use a dot for decimals on every system, so the text is parsed invariantly.
        // Text that fails to parse is shown unchanged without a percent sign. For example, 12.345
        // becomes "12.3%" and 7 becomes "7%".
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? $"{d:0.#}%" : input;
    }


    // ---------- SAVE ----------

    private void ShowSave()
    {
        // The whole page is rebuilt on each call and then handed to SetPageContent at the end.
        var page = new StackPanel { Margin = new Thickness(16) };

        page.Children.Add(H2("Export & Support Bundle"));
        page.Children.Add(new TextBlock
        {
            Text = "Exports are redacted by default. Review the privacy mode before sharing a file.",
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0,0,0,8)
        });

        // Export sensitivity toggle
        var includeSensitive = new CheckBox
        {
            Content = "Include personal/device identifiers and full product keys",
            IsChecked = false,
            Visibility = _isProMode ? Visibility.Visible : Visibility.Collapsed,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8")
        };
        // Hidden outside pro mode, but each card lambda below still ANDs the box with _isProMode.
        // Both values are read at click time rather than when the page is built, so a sensitive
        // export needs pro mode and a ticked box at the moment of the click.
        page.Children.Add(includeSensitive);
        page.Children.Add(new TextBlock
        {
            Text = "Redacted mode removes username, computer name, IP, MAC, MachineGuid and Product ID. Hardware models and Windows version remain included.",
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"), Margin = new Thickness(0,6,0,8), TextWrapping = TextWrapping.Wrap
        });

        // The first grid holds the four main formats in two columns, so its cards form two rows of
        // two.
        var saveFormatGrid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 10, 0, 0) };
        saveFormatGrid.Children.Add(CreateSaveFormatCard(
            "JSON",
            "Structured, redacted diagnostics for tools.",
            "Winsight-Info.json",
            () => SaveJson(_isProMode && includeSensitive.IsChecked == true)));

        saveFormatGrid.Children.Add(CreateSaveFormatCard(
            "PDF",
            "Formatted report (clean layout, ready to share/print).",
            "Winsight-Info.pdf",
            () => SavePdf(_isProMode && includeSensitive.IsChecked == true)));

        saveFormatGrid.Children.Add(CreateSaveFormatCard(
            "Markdown",
            "Formatted report for documentation.",
            "Winsight-Info.md",
            () => SaveMarkdown(_isProMode && includeSensitive.IsChecked == true)));

        saveFormatGrid.Children.Add(CreateSaveFormatCard(
            "CSV",
            "Spreadsheet-friendly key/value data.",
            "Winsight-Info.csv",
            () => SaveCsv(_isProMode && includeSensitive.IsChecked == true)));

        page.Children.Add(saveFormatGrid);

        // The second grid is not added to the page directly; it goes through
        // AddCategoryIfAnyActions under the "More export formats" heading.
        var moreFormatsGrid = new UniformGrid { Columns = 2 };
        moreFormatsGrid.Children.Add(CreateSaveFormatCard(
            "HTML",
            "Simple shareable report page.",
            "Winsight-Info.html",
            () => SaveHtml(_isProMode && includeSensitive.IsChecked == true)));
        moreFormatsGrid.Children.Add(CreateSaveFormatCard(
            "XLSX",
            "Excel workbook with report metadata.",
            "Winsight-Info.xlsx",
            () => SaveXlsx(_isProMode && includeSensitive.IsChecked == true)));
        moreFormatsGrid.Children.Add(CreateSaveFormatCard(
            "TXT",
            "Readable plain text summary.",
            "Winsight-Info.txt",
            () => SaveTxt(_isProMode && includeSensitive.IsChecked == true)));
        moreFormatsGrid.Children.Add(CreateSaveFormatCard(
            "Support Bundle (.zip)",
            "Redacted TXT + JSON + PDF with a privacy manifest.",
            "Winsight-SupportBundle.zip",
            () => SaveSupportBundle(_isProMode && includeSensitive.IsChecked == true),
            "Create support bundle"));
        moreFormatsGrid.Children.Add(CreateSaveFormatCard(
            "Compare Reports",
            "Compare a previous WinSight JSON report with the current system.",
            "Winsight-Comparison.md",
            () => CompareSnapshot(_isProMode && includeSensitive.IsChecked == true), "Choose previous report"));
        // Console log export
        moreFormatsGrid.Children.Add(CreateSaveFormatCard("Console Log (TXT)", "Save the current Repair/Checks console output.", "Winsight-Console.txt", SaveConsoleLog, "Save console log"));
        // Unlike the first grid, this one is placed on the page by AddCategoryIfAnyActions rather
        // than by page.Children.Add.
        AddCategoryIfAnyActions(page, "More export formats", moreFormatsGrid, false, true);
        // Outside pro mode the checkbox is collapsed, and this note takes its place to explain why
        // identifiers cannot be chosen.
        if (!_isProMode)
        {
            page.Children.Add(new TextBlock
            {
                Text = "Advanced Mode is required before identifiers can be included.",
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                Margin = new Thickness(0,10,0,0)
            });
        }

        SetPageContent(page);
    }
    /// <summary>
    /// The format and description pass through T, while the file name is shown exactly as given.
    /// The file name is only displayed: each save routine supplies its own suggested name to the
    /// dialog. Without actionLabel the button reads T("Save as") + " " + T(format), for example
    /// "Save as JSON"; with actionLabel it shows that label alone.
    /// </summary>
    private Border CreateSaveFormatCard(
        string format,
        string description,
        string fileName,
        Action onSave,
        string? actionLabel = null)
    {
        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text = T(format),
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
        });

        panel.Children.Add(new TextBlock
        {
            Text = T(description),
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0, 4, 0, 6),
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text = fileName,
            FontFamily = new FontFamily("Consolas"),
            Foreground = ThemeBrush("SecondaryTextBrush", "#7F8B85"),
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 12
        });

        var button = new Button
        {
            Content = actionLabel == null ? T("Save as") + " " + T(format) : T(actionLabel),
            Width = 220,
            MinHeight = 42,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        ApplyPrimaryButtonStyle(button);
        // Assigned after ApplyPrimaryButtonStyle, so this margin replaces any margin that call
        // sets.
        button.Margin = new Thickness(0, 6, 0, 0);
        // The sender and event arguments are discarded, and onSave runs with no inputs of its own.
        button.Click += (_, _) => onSave();

        panel.Children.Add(button);

        return Card(panel);
    }

    /// <summary>
    /// Returns null when the dialog is cancelled, and each caller treats that as a silent abort.
    /// The starting folder is the last export folder if it still exists, otherwise the Documents
    /// folder.
    /// </summary>
    private string? PickSavePath(string suggestedFileName, string filter)
    {
        var defaultDir = !string.IsNullOrWhiteSpace(_lastExportDirectory) && Directory.Exists(_lastExportDirectory)
            ? _lastExportDirectory
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = T("Save WinSight file"),
            FileName = suggestedFileName,
            Filter = filter,
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true
        };

        // Checked again because GetFolderPath can return an empty string, and an empty or missing
        // folder is then left for the dialog to choose.
        if (!string.IsNullOrWhiteSpace(defaultDir) && Directory.Exists(defaultDir))
            dialog.InitialDirectory = defaultDir;

        if (dialog.ShowDialog(this) != true)
            return null;

        // The chosen folder is remembered and persisted only when it exists, so the next dialog
        // opens there.
        var chosenDir = Path.GetDirectoryName(dialog.FileName);
        if (!string.IsNullOrWhiteSpace(chosenDir) && Directory.Exists(chosenDir))
        {
            _lastExportDirectory = chosenDir;
            SaveUiPreferences();
        }

        return dialog.FileName;
    }

    /// <summary>
    /// A new snapshot is built from _info on every call, so each export reflects the data at click
    /// time.
    /// </summary>
    private Export.ReportSnapshot BuildReportSnapshot(bool includeSensitive) =>
        Export.ReportSnapshotBuilder.Build(_info, _isProMode, includeSensitive, AppVersionLabel());

    /// <summary>
    /// A redacted export passes without a prompt. A full export needs an explicit Yes, and any
    /// other answer stops the export before a save dialog opens.
    /// </summary>
    private bool ConfirmSensitiveExportIfNeeded(bool includeSensitive)
    {
        if (!includeSensitive) return true;
        var result = MessageBox.Show(
            T("This export will contain the username, computer name, IP address, MAC address, MachineGuid, Product ID and full product keys. Only share it with a trusted recipient. Continue?"),
            T("Sensitive export"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        return result == MessageBoxResult.Yes;
    }

    private void SaveTxt(bool includeSensitive)
    {
        try
        {
            // The confirmation comes first so that declining it never opens the file dialog.
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.txt", "Text file (*.txt)|*.txt|All files (*.*)|*.*");
            // A cancelled dialog returns null here, so nothing is written and no message is shown.
            if (string.IsNullOrWhiteSpace(path)) return;
            File.WriteAllText(path, Export.ReportExportBuilder.ToPlainText(BuildReportSnapshot(includeSensitive)), Encoding.UTF8);
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("TXT", ex); }
    }

    private void SaveJson(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.json", "JSON file (*.json)|*.json|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            var snapshot = BuildReportSnapshot(includeSensitive);
            // Indented output from default serializer options; CompareSnapshot reads these files
            // back with default options, so the property names match.
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json, Encoding.UTF8);
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("JSON", ex); }
    }

    private void SaveMarkdown(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.md", "Markdown file (*.md)|*.md|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            File.WriteAllText(path, Export.ReportExportBuilder.ToMarkdown(BuildReportSnapshot(includeSensitive)), Encoding.UTF8);
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("Markdown", ex); }
    }

    private void SaveCsv(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.csv", "CSV file (*.csv)|*.csv|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, Export.ReportExportBuilder.ToCsv(BuildReportSnapshot(includeSensitive)), new UTF8Encoding(true));
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("CSV", ex); }
    }

    private void SaveHtml(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.html", "HTML file (*.html)|*.html|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            File.WriteAllText(path, Export.ReportExportBuilder.ToHtml(BuildReportSnapshot(includeSensitive)), Encoding.UTF8);
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("HTML", ex); }
    }

    private void SavePdf(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.pdf", "PDF file (*.pdf)|*.pdf|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            // The PDF writer receives the path and creates the file itself, and any exception it
            // throws reaches the catch below.
            Export.PdfReportWriter.Write(path, BuildReportSnapshot(includeSensitive));
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("PDF", ex); }
    }

    private void SaveXlsx(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;
            var path = PickSavePath("Winsight-Info.xlsx", "Excel workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            // As with the PDF export, the XLSX writer creates the file at the path, and its
            // failures surface through ShowExportFailure.
            Export.XlsxReportWriter.Write(path, BuildReportSnapshot(includeSensitive));
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure("XLSX", ex); }
    }


    // Save the console log to a .txt file (console log = everything printed so far in the console box)
    private void SaveConsoleLog()
    {
        try
        {
            // Unlike the report exports, no sensitivity confirmation is asked here; the console
            // text is written whatever the privacy mode.
            var path = PickSavePath("Winsight-Console.txt", "Text file (*.txt)|*.txt|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            File.WriteAllText(path, _consoleLog.ToString(), Encoding.UTF8);
            ShowExportSaved(path);
        }
        catch (Exception ex) { ShowExportFailure(IsGerman ? "Konsolenprotokoll" : "console log", ex); }
    }

    /// <summary>
    /// The order is: confirm, pick the old file, read and deserialize it, build the current
    /// snapshot, then pick the output path. Cancelling the second dialog discards the loaded data
    /// without writing anything. Errors are logged and shown under their own title instead of
    /// through ShowExportFailure.
    /// </summary>
    private void CompareSnapshot(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = T("Select an older WinSight JSON snapshot"),
                Filter = "WinSight JSON (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;

            var oldJson = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            // A file whose whole content is the JSON literal null deserializes to null and is
            // rejected here. Malformed JSON throws a JsonException before this point.
            var oldSnapshot = JsonSerializer.Deserialize<Export.ReportSnapshot>(oldJson)
                              ?? throw new InvalidDataException("The selected file is not a valid WinSight snapshot.");
            var newSnapshot = BuildReportSnapshot(includeSensitive);

            var savePath = PickSavePath("Winsight-Comparison.md", "Markdown file (*.md)|*.md|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(savePath)) return;

            File.WriteAllText(savePath, Export.ReportSnapshotComparer.ToMarkdown(oldSnapshot, newSnapshot), Encoding.UTF8);
            ShowExportSaved(savePath, "Snapshot comparison saved to: ");
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Snapshot comparison failed", ex);
            MessageBox.Show(ex.Message, IsGerman ? "Snapshot-Vergleich fehlgeschlagen" : "Snapshot comparison failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveSupportBundle(bool includeSensitive)
    {
        try
        {
            if (!ConfirmSensitiveExportIfNeeded(includeSensitive)) return;

            var bundlePath = PickSavePath("Winsight-SupportBundle.zip", "Zip archive (*.zip)|*.zip|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(bundlePath)) return;

            // The GUID in "N" format (32 hex digits, no hyphens) gives each bundle its own
            // temporary folder, so concurrent or leftover folders do not collide.
            var tempFolder = Path.Combine(Path.GetTempPath(), "WinSightBundle_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempFolder);
            try
            {
                // One snapshot feeds the TXT, JSON and PDF files, so the three copies describe the
                // same data.
                var snapshot = BuildReportSnapshot(includeSensitive);
                File.WriteAllText(Path.Combine(tempFolder, "Winsight-Info.txt"), Export.ReportExportBuilder.ToPlainText(snapshot), Encoding.UTF8);
                File.WriteAllText(Path.Combine(tempFolder, "Winsight-Info.json"), JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
                Export.PdfReportWriter.Write(Path.Combine(tempFolder, "Winsight-Info.pdf"), snapshot);

                // The manifest text follows the same includeSensitive flag as the snapshot, so
                // PRIVACY.txt states the mode the bundle was actually built in.
                var manifest = includeSensitive ? "Privacy mode: FULL\r\nThis bundle contains personal/device identifiers and full product keys.\r\n" : "Privacy mode: REDACTED\r\nUsername, computer name, IP, MAC, MachineGuid, Product ID and full product keys were removed or masked.\r\n";
                File.WriteAllText(Path.Combine(tempFolder, "PRIVACY.txt"), manifest, Encoding.UTF8);
                // The console log is added only in full mode and only when something has been
                // printed.
                if (includeSensitive && _consoleLog.Length > 0)
                    File.WriteAllText(Path.Combine(tempFolder, "Winsight-Console.txt"), _consoleLog.ToString(), Encoding.UTF8);

                // ZipFile.CreateFromDirectory throws if the destination already exists, and the
                // user already approved overwriting in the dialog, so the old file is deleted
                // first.
                if (File.Exists(bundlePath)) File.Delete(bundlePath);
                // With includeBaseDirectory set to false, the files sit at the root of the archive
                // instead of inside the temporary folder's name.
                System.IO.Compression.ZipFile.CreateFromDirectory(tempFolder, bundlePath, System.IO.Compression.CompressionLevel.Optimal, false);
            }
            finally
            {
                // Cleanup runs whether or not zipping succeeded. A cleanup failure is only logged,
                // so it neither hides the original exception nor turns a successful bundle into an
                // error.
                try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); }
                catch (Exception ex) { DiagnosticsLog.Warning("Temporary support-bundle files could not be removed: " + ex.Message); }
            }

            // Reached only when the zip was created, because any exception from the try above
            // skips past this line to the outer catch.
            ShowExportSaved(bundlePath, "Support bundle saved to: ");
        }
        catch (Exception ex) { ShowExportFailure(IsGerman ? "Support-Bundle" : "support bundle", ex); }
    }

    private void ShowExportSaved(string path, string prefix = "Saved to: ")
    {
        // The prefix and path are joined before T is applied, so T receives the whole sentence
        // including the path.
        MessageBox.Show(T(prefix + path), T("Export complete"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowExportFailure(string format, Exception exception)
    {
        // Only the title depends on IsGerman; the message body is the exception's own text.
        var title = IsGerman ? $"Speichern von {format} fehlgeschlagen" : $"Save {format} failed";
        MessageBox.Show(exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private string AppVersionLabel()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "2.1.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

}
