/*
 * Input and output shapes for building an AmiBroker run. RunnerSpec carries the exchange folder,
 * mode, user code, optional symbol universe and backtest defaults. BuiltRunner holds the generated
 * script.
 */
using TelriDex.MetaKit.Contracts.Text;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.AmiBroker.Runs;

public sealed class RunnerSpec
{
    public required string ExchangeDir { get; init; }
    public required string Mode { get; init; }
    public required string UserCode { get; init; }
    public IReadOnlyCollection<string>? Universe { get; init; }
    public required BacktestDefaults Settings { get; init; }
}

public sealed class BuiltRunner
{
    public required string Code { get; init; }
    /// <summary>
    /// This is the number of generated lines placed before the user's code.
    /// AflErrorMapper.ToRunError treats an error at or above this line as setup code, and subtracts
    /// it to get the user's line number.
    /// </summary>
    public required int UserLineOffset { get; init; }
    public required bool UsesTelriDexBacktester { get; init; }
    public required List<string> Assumptions { get; init; }
}
