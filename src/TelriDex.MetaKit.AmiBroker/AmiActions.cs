using TelriDex.MetaKit.AmiBroker.Runs;

namespace TelriDex.MetaKit.AmiBroker;

/// <summary>Pushes a strategy to AmiBroker: saves it as a formula, makes a watchlist, opens it in Analysis.</summary>
public sealed class AmiActions(AnalysisRunner runner, AmiBrokerLocator locator)
{
    /// <summary>Writes <c>Formulas\TelriDex AI\{name}.afl</c> in the chosen (else the first found) AmiBroker.</summary>
    public Task<OperationResultView> SaveFormulaAsync(string name, string code) => Task.Run(() =>
    {
        // Runs on the thread pool because locating installs reads the registry and disk. Takes the
        // preferred install first, else the first in search order. No install gives a failed
        // result, not an exception.
        var install = locator.FindInstalls().OrderByDescending(i => i.Preferred).FirstOrDefault();
        if (install is null)
            return OperationResultView.Fail("Không tìm thấy AmiBroker trên máy. Chọn thư mục AmiBroker trong Thiết lập → AmiBroker.");

        var path = FormulaStore.TargetPath(install.Path, name);
        return FormulaStore.TryWrite(path, code, out var error)
            ? OperationResultView.Success($"Đã lưu công thức vào AmiBroker: Formulas\\{FormulaStore.FolderName}\\{Path.GetFileName(path)}", path)
            : OperationResultView.Fail("Không lưu được công thức: " + error);
    });

    public Task<OperationResultView> CreateWatchlistAsync(string name, IReadOnlyCollection<string> symbols) =>
        runner.CreateWatchlistAsync(name, symbols);

    public Task<OperationResultView> OpenAnalysisAsync(RunRequestModel request) =>
        runner.OpenInAmiBrokerAsync(request);
}
