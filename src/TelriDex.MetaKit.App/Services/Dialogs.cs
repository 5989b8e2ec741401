/*
 * Wraps the WPF folder, open-file and save-file pickers so callers on any thread can await the
 * chosen path, and supplies text read/write helpers. Each picker runs on the dispatcher through
 * OnUi, builds its filter string from the caller's list or a fallback, and yields null on cancel.
 * ReadText detects UTF-16 byte order marks, then tries strict UTF-8 and falls back to Latin-1.
 */
using System.IO;
using System.Text;
using System.Windows;
using TelriDex.MetaKit.App.Bridge;
using Microsoft.Win32;

namespace TelriDex.MetaKit.App.Services;

/// <summary>File/folder pickers and text file helpers used by multiple APIs.</summary>
public sealed class Dialogs
{
    /// <summary>
    /// Evaluated each time a dialog opens, not once at construction.
    /// </summary>
    private readonly Func<Window?> _owner;

    public Dialogs(Func<Window?> owner)
    {
        _owner = owner;
    }

    private static string Filter(IEnumerable<FileFilterDto>? filters, string fallback)
    {
        // Filters with no extensions are dropped; if none remain, or filters is null, the fallback
        // string is used.
        var list = filters?.Where(f => f.Extensions.Count > 0).ToList();
        if (list is null || list.Count == 0)
        {
            return fallback;
        }

        return string.Join("|", list.Select(f =>
        {
            // Leading dots and asterisks are stripped, so "csv", ".csv" and "*.csv" all become
            // "*.csv"; e.g. Name "Data" with ["csv","txt"] yields "Data
            // (*.csv;*.txt)|*.csv;*.txt".
            var exts = string.Join(";", f.Extensions.Select(e => "*." + e.TrimStart('.', '*')));
            return $"{f.Name} ({exts})|{exts}";
        }));
    }

    /// <summary>
    /// InvokeAsync runs the delegate on the UI thread, and its task completes with the delegate's
    /// result.
    /// </summary>
    private static Task<T?> OnUi<T>(Func<T?> action)
        => Application.Current.Dispatcher.InvokeAsync(action).Task;

    public Task<string?> PickFolderAsync(string? initial, string? title)
        => OnUi(() =>
        {
            var dialog = new OpenFolderDialog { Title = title ?? "Chọn thư mục", Multiselect = false };
            // A blank or missing initial folder is ignored, leaving the dialog's default location.
            if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            {
                dialog.InitialDirectory = initial;
            }

            // ShowDialog returns bool?; only an explicit true counts, so cancel or close yields
            // null.
            return dialog.ShowDialog(_owner()) == true ? dialog.FolderName : null;
        });

    public Task<string?> PickFileAsync(string? title, IEnumerable<FileFilterDto>? filters)
        => OnUi(() =>
        {
            var dialog = new OpenFileDialog
            {
                Title = title ?? "Chọn file",
                Filter = Filter(filters, "Tất cả file (*.*)|*.*"),
                CheckFileExists = true,
                Multiselect = false,
            };
            return dialog.ShowDialog(_owner()) == true ? dialog.FileName : null;
        });

    public Task<string?> SaveFileAsync(string defaultName, IEnumerable<FileFilterDto>? filters)
        => OnUi(() =>
        {
            // The default name's extension becomes the fallback filter, e.g. "report.csv" gives
            // "*.csv|*.csv" ahead of the all-files entry.
            var ext = Path.GetExtension(defaultName).TrimStart('.');
            var dialog = new SaveFileDialog
            {
                FileName = defaultName,
                Filter = Filter(
                    filters,
                    ext.Length > 0 ? $"*.{ext}|*.{ext}|Tất cả file (*.*)|*.*" : "Tất cả file (*.*)|*.*"),
                OverwritePrompt = true,
                AddExtension = true,
            };
            return dialog.ShowDialog(_owner()) == true ? dialog.FileName : null;
        });

    public static string ReadText(string path, long maxBytes = 5 * 1024 * 1024)
    {
        var info = new FileInfo(path);
        // Size comes from file metadata before any read; the message shows maxBytes in whole MB by
        // integer division.
        if (info.Length > maxBytes)
        {
            throw new BridgeException("file.tooLarge", $"File quá lớn (tối đa {maxBytes / 1024 / 1024} MB).");
        }

        var bytes = File.ReadAllBytes(path);
        // FF FE means UTF-16 little-endian and FE FF big-endian; the decoded BOM character is
        // trimmed.
        if (bytes.Length >= 2)
        {
            if (bytes[0] == 0xFF && bytes[1] == 0xFE)
            {
                return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
            }

            if (bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(bytes).TrimStart('\uFEFF');
            }
        }

        try
        {
            // throwOnInvalidBytes=true raises DecoderFallbackException on invalid UTF-8 instead of
            // inserting replacement characters, which selects the Latin-1 path.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this decode cannot fail.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    public static void WriteText(string path, string content)
    {
        // CSV gets a BOM so spreadsheet tools detect UTF-8.
        var isCsv = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase);
        // Passing isCsv as the BOM flag means files with any other extension get no BOM.
        File.WriteAllText(path, content, new UTF8Encoding(isCsv));
    }
}
