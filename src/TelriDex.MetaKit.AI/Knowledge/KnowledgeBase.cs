/*
 * Holds the studio's fixed content: a list of starter prompts and a table of ready-made indicator
 * scripts in AFL, keyed by short names. Nothing here changes after construction, and each instance
 * builds both collections from its property initializers and exposes them read-only. Each AFL
 * script is wrapped in _SECTION_BEGIN/_SECTION_END and exposes its tunable inputs through
 * Param(label, default, min, max, step). The foreign, active and supplydemand entries read a
 * companion symbol named after the current one plus a suffix through Foreign. They take its O and
 * C arrays as the two sides and use Nz so that bars without companion data count as 0.
 */
using TelriDex.MetaKit.AI.Studio;

namespace TelriDex.MetaKit.AI.Knowledge;

/// <summary>Prompt suggestions of the studio and the TelriDex indicator library that <c>indicator_library</c> serves verbatim.</summary>
public sealed class KnowledgeBase
{
    /// <summary>
    /// Six starter prompts, built once per instance with a collection expression. Purpose takes the
    /// values filter, backtest, indicator and mixed. Each Prompt is the full Vietnamese request,
    /// meant to be sent as written, and Title is its short label. The list keeps the order written
    /// here, so adding, removing or reordering entries changes what a consumer shows first and
    /// which Purpose comes with each prompt.
    /// </summary>
    public IReadOnlyList<SuggestionModel> Suggestions { get; } =
    [
        new() { Title = "Lọc cổ phiếu vượt đỉnh", Purpose = "filter", Prompt = "Viết bộ lọc cổ phiếu HOSE vượt đỉnh 20 phiên với khối lượng gấp 1,5 lần trung bình 20 phiên, loại mã thanh khoản dưới 5 tỷ/phiên, rồi chạy thử." },
        new() { Title = "Backtest giao cắt MA", Purpose = "backtest", Prompt = "Backtest chiến lược mua khi MA10 cắt lên MA30, bán khi cắt xuống, trên nhóm VN30 trong 3 năm gần nhất và so với VN-Index." },
        new() { Title = "Khối ngoại mua ròng", Purpose = "filter", Prompt = "Lọc các mã khối ngoại mua ròng 5 phiên liên tiếp và giá nằm trên MA50." },
        new() { Title = "Chỉ báo SuperTrend", Purpose = "indicator", Prompt = "Vẽ chỉ báo SuperTrend của thư viện TelriDex kèm mũi tên mua/bán." },
        new() { Title = "Tối ưu RSI", Purpose = "backtest", Prompt = "Tối ưu chu kỳ RSI và ngưỡng mua cho chiến lược RSI quá bán, chỉ ra vùng tham số ổn định." },
        new() { Title = "Giải thích code", Purpose = "mixed", Prompt = "Giải thích từng phần code trong editor và chỉ ra lỗi có thể gặp khi chạy." },
    ];

    /// <summary>Library entries: key → (title, AFL code).</summary>
    public IReadOnlyDictionary<string, (string Title, string Code)> Indicators { get; } =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // The dictionary compares keys with OrdinalIgnoreCase, so looking up SuperTrend or
            // SUPERTREND finds this entry. In the script, both bands start from the bar midpoint
            // plus or minus the multiplier times ATR. With High 12, Low 10, ATR 0.5 and multiplier
            // 3, the upper band is 12.5 and the lower band is 9.5. The trend flips only when Close
            // leaves the previous bar's band. While the trend holds, the lower band may only rise
            // and the upper band only fall, so the plotted line ratchets. Arrows mark the bars
            // where the trend crosses zero in either direction.
            ["supertrend"] = ("SuperTrend (ATR)", """
                _SECTION_BEGIN("SuperTrend");
                constPeriod = Param("Chu ky ATR", 10, 1, 50, 1);
                constMult = Param("He so ATR", 3, 0.5, 10, 0.1);
                varAtr = ATR(constPeriod);
                varUp = (High + Low) / 2 + constMult * varAtr;
                varDn = (High + Low) / 2 - constMult * varAtr;
                varTrend = Close * 0 + 1;
                for (i = 1; i < BarCount; i++)
                {
                    if (Close[i] > varUp[i - 1]) varTrend[i] = 1;
                    else if (Close[i] < varDn[i - 1]) varTrend[i] = -1;
                    else varTrend[i] = varTrend[i - 1];
                    if (varTrend[i] == 1 AND varTrend[i - 1] == 1 AND varDn[i] < varDn[i - 1]) varDn[i] = varDn[i - 1];
                    if (varTrend[i] == -1 AND varTrend[i - 1] == -1 AND varUp[i] > varUp[i - 1]) varUp[i] = varUp[i - 1];
                }
                varLine = IIf(varTrend == 1, varDn, varUp);
                Plot(Close, "Gia", colorDefault, styleCandle);
                Plot(varLine, "SuperTrend", IIf(varTrend == 1, colorGreen, colorRed), styleThick);
                PlotShapes(IIf(Cross(varTrend, 0), shapeUpArrow, shapeNone), colorGreen, 0, Low, -12);
                PlotShapes(IIf(Cross(0, varTrend), shapeDownArrow, shapeNone), colorRed, 0, High, -12);
                _SECTION_END();
                """),
            ["mcdx"] = ("MCDX (dòng tiền Banker / Hot money / Retailer)", """
                _SECTION_BEGIN("MCDX");
                varBanker = Min(Max(1.5 * (RSI(50) - 50), 0), 20);
                varHotMoney = Min(Max(0.7 * (RSI(40) - 30), 0), 20);
                Plot(20, "Retailer", colorGreen, styleArea | styleNoLabel);
                Plot(varHotMoney, "Hot money", colorYellow, styleArea);
                Plot(varBanker, "Banker", colorRed, styleArea);
                Plot(MA(varBanker, 10), "Banker MA10", colorBlue, styleLine);
                _SECTION_END();
                """),
            ["magictrend"] = ("MagicTrend (CCI + ATR)", """
                _SECTION_BEGIN("MagicTrend");
                constCci = Param("Chu ky CCI", 20, 5, 100, 1);
                constAtr = Param("Chu ky ATR", 5, 1, 50, 1);
                varCci = CCI(constCci);
                varUpT = Low - ATR(constAtr);
                varDownT = High + ATR(constAtr);
                varMagic = Close;
                for (i = 1; i < BarCount; i++)
                {
                    if (varCci[i] >= 0) varMagic[i] = Max(varUpT[i], varMagic[i - 1]);
                    else varMagic[i] = Min(varDownT[i], varMagic[i - 1]);
                }
                Plot(Close, "Gia", colorDefault, styleCandle);
                Plot(varMagic, "MagicTrend", IIf(varCci >= 0, colorBlue, colorRed), styleThick);
                _SECTION_END();
                """),
            ["foreign"] = ("Khối ngoại mua/bán ròng (_NN)", """
                _SECTION_BEGIN("Khoi ngoai");
                constPeriod = Param("Chu ky tich luy", 20, 1, 250, 1);
                varSellVol = Nz(Foreign(Name() + "_NN", "O"), 0);
                varBuyVol = Nz(Foreign(Name() + "_NN", "C"), 0);
                varNetVol = varBuyVol - varSellVol;
                Plot(varNetVol, "KL mua rong", IIf(varNetVol >= 0, colorGreen, colorRed), styleHistogram | styleThick);
                Plot(Sum(varNetVol, constPeriod), "Tich luy " + NumToStr(constPeriod, 1.0) + " phien", colorBlue, styleLine | styleOwnScale);
                _SECTION_END();
                """),
            ["active"] = ("Mua/bán chủ động (_AC)", """
                _SECTION_BEGIN("Chu dong");
                constPeriod = Param("Chu ky", 10, 1, 100, 1);
                varActiveSell = Nz(Foreign(Name() + "_AC", "O"), 0);
                varActiveBuy = Nz(Foreign(Name() + "_AC", "C"), 0);
                varActiveNet = varActiveBuy - varActiveSell;
                Plot(varActiveNet, "Chu dong rong", IIf(varActiveNet >= 0, colorGreen, colorRed), styleHistogram | styleThick);
                Plot(MA(varActiveNet, constPeriod), "Trung binh", colorOrange, styleLine);
                _SECTION_END();
                """),
            ["supplydemand"] = ("Cung cầu đặt lệnh (_CC)", """
                _SECTION_BEGIN("Cung cau");
                varAskVol = Nz(Foreign(Name() + "_CC", "O"), 0);
                varBidVol = Nz(Foreign(Name() + "_CC", "C"), 0);
                varRatio = IIf(varAskVol > 0, varBidVol / varAskVol, 1);
                Plot(varRatio, "Ty le dat mua / dat ban", IIf(varRatio >= 1, colorGreen, colorRed), styleHistogram | styleThick);
                Plot(1, "", colorGrey50, styleLine | styleNoLabel);
                _SECTION_END();
                """),
            ["adaptivemacd"] = ("Adaptive MACD (theo hiệu suất giá)", """
                _SECTION_BEGIN("Adaptive MACD");
                constFast = Param("Nhanh", 12, 2, 50, 1);
                constSlow = Param("Cham", 26, 5, 100, 1);
                constSig = Param("Tin hieu", 9, 2, 50, 1);
                constEr = Param("Chu ky hieu suat", 10, 2, 50, 1);
                varNoise = Max(Sum(Abs(Close - Ref(Close, -1)), constEr), 0.000001);
                varEr = Abs(Close - Ref(Close, -constEr)) / varNoise;
                varFastLine = AMA(Close, Min(2 / (constFast + 1) * (0.5 + varEr), 1));
                varSlowLine = AMA(Close, Min(2 / (constSlow + 1) * (0.5 + varEr), 1));
                varMacdA = varFastLine - varSlowLine;
                varSignalA = EMA(varMacdA, constSig);
                Plot(varMacdA, "Adaptive MACD", colorBlue, styleLine);
                Plot(varSignalA, "Tin hieu", colorRed, styleLine);
                Plot(varMacdA - varSignalA, "Histogram", IIf(varMacdA >= varSignalA, colorGreen, colorRed), styleHistogram);
                _SECTION_END();
                """),
        };
}
