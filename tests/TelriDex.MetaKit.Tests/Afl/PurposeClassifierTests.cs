/*
 * Checks PurposeClassifier.Classify, which picks filter, backtest, mixed or indicator from the
 * signals the code assigns. Empty code counts as indicator.
 */
using TelriDex.MetaKit.Afl.Analysis;

namespace TelriDex.MetaKit.Tests.Afl;

public class PurposeClassifierTests
{
    [Theory]
    [InlineData("Filter = C > MA(C, 20);\nAddColumn(C, \"Close\");", "filter")]
    [InlineData("Buy = Cross(C, MA(C, 20));\nApplyStop(stopTypeLoss, stopModePercent, 7, 1);", "backtest")]
    [InlineData("function F(x) { Filter = 1; return x; }\nbuy = C > O; sell = C < O;", "mixed")]
    [InlineData("for (i = 1; i < BarCount; i++) { Buy[i] = C[i] > C[i - 1]; }", "backtest")]
    [InlineData("Plot(MA(C, 20), \"MA\", colorRed);", "indicator")]
    [InlineData("", "indicator")]
    public void Classifies_by_assigned_signals(string code, string expected)
    {
        Assert.Equal(expected, PurposeClassifier.Classify(code));
    }
}
