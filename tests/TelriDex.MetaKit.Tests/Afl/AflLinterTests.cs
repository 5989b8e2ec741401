/*
 * Checks AflLinter diagnostics. The theory rows each hold code that triggers exactly one rule, and
 * check its code, severity, 1-based line and column, and suggested replacement. A larger formula
 * using many language forms must lint clean and classify as mixed. Syntax errors are reported at
 * their position while the other rules still run on later lines.
 */
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;

namespace TelriDex.MetaKit.Tests.Afl;

public class AflLinterTests
{
    static readonly AflLinter Linter = new(new AflCatalog());

    /// <summary>
    /// Columns count from 1 at the fault's start. In the AFL014 row, "i &lt;= BarCount" begins at
    /// column 13 of its line and becomes "i &lt; BarCount". In the second AFL015 row, column 6 is
    /// the loop's "i = 0", which the fix replaces with "i = 2" so C[i - 2] stays in range.
    /// </summary>
    [Theory]
    [InlineData("x = Crss(C, O);", null, "AFL001", "error", 1, 5, "Cross")]
    [InlineData("x = SMA(C, 20);", null, "AFL002", "error", 1, 5, "MA")]
    [InlineData("x = hlc3;", null, "AFL002", "error", 1, 5, "Avg")]
    [InlineData("x = MA(C);", null, "AFL003", "error", 1, 5, null)]
    [InlineData("x = C > O ? H : L;", null, "AFL004", "error", 1, 5, "IIf(C > O, H, L)")]
    [InlineData("MA = 5;", null, "AFL005", "error", 1, 1, null)]
    [InlineData("x = 1;\nz = y + x;", null, "AFL006", "error", 2, 5, null)]
    [InlineData("x = Ref(C, 1);", null, "AFL007", "warning", 1, 5, null)]
    [InlineData("x = 0;\nif (C > O) x = 1;", null, "AFL008", "error", 2, 5, null)]
    [InlineData("x = MA(C, 20);", "filter", "AFL009", "error", 1, 1, null)]
    [InlineData("AddColumn(Name(), \"Ma\");", null, "AFL010", "error", 1, 1, "AddTextColumn")]
    [InlineData("h = fopen(\"a.txt\", \"w\");", null, "AFL011", "error", 1, 5, null)]
    [InlineData("pe = GetFnData(\"PERatio\");", null, "AFL012", "error", 1, 16, null)]
    [InlineData("function RSI(n) { return n; }", null, "AFL013", "warning", 1, 1, null)]
    [InlineData("x = 0;\nfor (i = 0; i <= BarCount; i++) x = C[i];", null, "AFL014", "error", 2, 13, "i < BarCount")]
    [InlineData("x = C[-1];", null, "AFL015", "error", 1, 5, "Ref(C, -1)")]
    [InlineData("x = 0;\nfor (i = 0; i < BarCount; i++) x = C[i - 2];", null, "AFL015", "error", 2, 6, "i = 2")]
    [InlineData("SetOption(\"RoundLotSize\", 100);", null, "AFL016", "error", 1, 1, "RoundLotSize = 100")]
    [InlineData("SetOption(\"MaxOpenPosition\", 5);", null, "AFL016", "error", 1, 11, "\"MaxOpenPositions\"")]
    public void Reports_each_fault_with_code_position_and_fix(string code, string? purpose, string expected, string severity, int line, int column, string? fix)
    {
        // Single means the code must produce exactly one diagnostic; any other finding fails the
        // row.
        var d = Assert.Single(Linter.Lint(code, purpose).Diagnostics);

        Assert.Equal((expected, severity, line, column), (d.Code, d.SeverityName, d.Line, d.Column));
        Assert.Equal(fix, d.Fix?.Replacement);
    }

    [Fact]
    public void Clean_mixed_formula_has_no_diagnostics()
    {
        const string code = """
            #include_once "Formulas/Include/common.afl"
            _SECTION_BEGIN("Test");
            /* chu thich
               nhieu dong */
            period = Param("Chu ky", 20, 5, 100, 1); // chu thich
            varMa = MA(C, period);
            varRsi = RSIa(C, 14);
            SetOption("MaxOpenPositions", 10);
            RoundLotSize = 100;
            function Smooth(arr, n)
            {
                local k;
                k = n * 2;
                return EMA(arr, k);
            }
            sm = Smooth(C, 5);
            Buy = Cross(C, varMa) AND varRsi < 70;
            Sell = Cross(varMa, C) OR NOT (C > O);
            Filter = Buy OR Sell;
            AddColumn(C, "Close", 1.2);
            AddTextColumn(WriteIf(Buy, "Mua", "Ban"), "Tin hieu \"A\"");
            trail = 0;
            for (i = 1; i < BarCount; i++)
            {
                if (C[i] > C[i - 1]) trail++;
                else { trail = 0; }
            }
            switch (trail)
            {
                case 0: note = "flat"; break;
                default: note = "up";
            }
            n = 0;
            do { n += 1; } while (n < 3);
            while (n > 0) n--;
            Title = StrFormat("%s %g", Name(), LastValue(C)) + note;
            PlotShapes(IIf(Buy, shapeUpArrow, shapeNone), colorGreen, 0, Low, -12);
            _SECTION_END();
            """;

        // With a null purpose the linter detects one from the code; here Buy, Sell and Filter
        // together give mixed.
        var result = Linter.Lint(code, null);

        Assert.Empty(result.Diagnostics);
        Assert.Equal(PurposeClassifier.Mixed, result.DetectedPurpose);
        Assert.Equal("Không phát hiện lỗi.", result.ToAgentReport());
    }

    [Fact]
    public void Syntax_error_is_located_and_the_rest_still_analysed()
    {
        var result = Linter.Lint("x = MA(C, 20;\ny = C > O ? 1 : 0;\nz = \"abc", null);

        Assert.Equal(["AFL000:1:13", "AFL004:2:5", "AFL000:3:5", "AFL000:3:9"], result.Diagnostics.Select(d => $"{d.Code}:{d.Line}:{d.Column}"));
        Assert.StartsWith("Kết quả kiểm tra: 4 lỗi, 0 cảnh báo.\n- dòng 1, cột 13: [AFL000] LỖI: Thiếu ')'", result.ToAgentReport());
    }
}
