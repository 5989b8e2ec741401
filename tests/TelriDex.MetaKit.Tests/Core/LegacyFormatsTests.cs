/*
 * Checks that LegacyFormats turns serialized object graphs into current objects. Each test decodes
 * a base64 constant, writes the bytes to a fresh temp file through Write, and passes that path to
 * one LegacyFormats reader, so the readers are run against real files on disk rather than
 * in-memory streams. The constants at the end are internal so CatalogTests can write the same
 * Symbols and SymbolTypes bytes into a data folder and check that the catalog loads them too.
 */
using TelriDex.MetaKit.Core.Legacy;

namespace TelriDex.MetaKit.Tests.Core;

/// <summary>
/// Holds no state between tests: each test writes its own files into its own directory, so the
/// tests can run in any order.
/// </summary>
public class LegacyFormatsTests
{
    /// <summary>
    /// Decodes the base64 text and stores the bytes unchanged, so the reader sees exactly the
    /// serialized stream; a malformed constant would fail here with Convert's FormatException, not
    /// inside the reader under test.
    /// </summary>
    static string Write(string base64)
    {
        // Each call gets a new GUID-named directory from CoreTestKit.TempDir, so the fixed file
        // name never collides between calls or tests; nothing deletes the files afterwards.
        var file = Path.Combine(CoreTestKit.TempDir(), "legacy.dat");
        File.WriteAllBytes(file, Convert.FromBase64String(base64));
        return file;
    }

    [Fact]
    public void Reads_data_status()
    {
        // ReadDataStatus gives back two keyed collections: LastUpdated maps a string key to a
        // quote, and LastAdjustedDate maps a string key to a number.
        var s = LegacyFormats.ReadDataStatus(Write(DataStatus));

        // Assert.Single with a predicate fails on zero or on several matching entries, so this
        // also proves the key comes back exactly, symbol and type joined by a colon, and appears
        // once.
        var q = Assert.Single(s.LastUpdated, kv => kv.Key == "FPT:stock").Value;
        // Symbol, date and time are compared in one tuple, so a mismatch in any of the three
        // reports all three values together.
        Assert.Equal(("FPT", 20240105, 150000), (q.Symbol, q.Date, q.Time));
        // Prices and volume are float literals, and exact equality holds only if the reader passes
        // the stored single-precision values through without arithmetic that changes their bits.
        Assert.Equal((95.1f, 96.5f, 94.8f, 96.2f, 1234500f), (q.Open, q.High, q.Low, q.Close, q.Volume));
        // Unlike LastUpdated, this map is keyed by the bare symbol; the L suffix makes the
        // expected value a long so both sides of Assert.Equal have the same type.
        Assert.Equal(20231201L, Assert.Single(s.LastAdjustedDate, kv => kv.Key == "FPT").Value);
    }

    [Fact]
    public void Reads_user_indices_symbols_and_types()
    {
        // Assert.Single both unwraps the result and checks that the graph yields exactly one
        // index.
        var index = Assert.Single(LegacyFormats.ReadUserIndices(Write(UserIndices)));
        // The display name holds non-ASCII letters, so this also checks that the reader decodes
        // strings without altering them.
        Assert.Equal(("7d1c", "^BANK", "Ngân hàng"), (index.ID, index.Symbol, index.Name));
        // The collection expression is compared element by element, so the reader must keep the
        // members in their stored order.
        Assert.Equal(["VCB", "BID"], index.SymbolsInIndex);

        // ReadSymbols therefore filters while reading; if it kept the symbol-less entry,
        // Assert.Single would fail on the count.
        var symbol = Assert.Single(LegacyFormats.ReadSymbols(Write(Symbols))); // the entry without a symbol is dropped
        // All five fields come back as strings, including the industry code, which must not be
        // turned into a number.
        Assert.Equal(("FPT", "FPT Corp", "HSX", "9500", "stock"), (symbol.Symbol, symbol.Name, symbol.Exchange, symbol.ICBIndustry, symbol.Type));

        // The result is compared as an ordered sequence below, so the types must come back in
        // stored order.
        var types = LegacyFormats.ReadSymbolTypes(Write(SymbolTypes));
        // Flattening each type to one colon-joined string lets a single sequence comparison check
        // type, priority, name, both flags and the order of entries at once; the bools format as
        // True and False through the interpolation.
        Assert.Equal(["stock:1:Cổ phiếu:True:True", "index:2:Chỉ số:True:False"],
            types.Select(t => $"{t.Type}:{t.Priority}:{t.Name}:{t.HasEOD}:{t.HasIntraday}"));
    }

    // MetaKit 5 DataStatus graph, serialized once by BinaryFormatter (Mono) in a throwaway program.
    const string DataStatus =
        "AAEAAAD/////AQAAAAAAAAAMAgAAAD5NZXRhS2l0LCBWZXJzaW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bn" +
        "VsbAUBAAAAFk1ldGFLaXQuTGliLkRhdGFTdGF0dXMCAAAAHDxMYXN0VXBkYXRlZD5rX19CYWNraW5nRmllbGQhPExhc3RBZGp1c3RlZERhdGU+" +
        "a19fQmFja2luZ0ZpZWxkAwPeAVN5c3RlbS5Db2xsZWN0aW9ucy5HZW5lcmljLkRpY3Rpb25hcnlgMltbU3lzdGVtLlN0cmluZywgbXNjb3JsaW" +
        "IsIFZlcnNpb249NC4wLjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZXlUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XSxbTWV0YUtpdC5FbnRp" +
        "dGllcy5RdW90ZSwgTWV0YUtpdCwgVmVyc2lvbj0wLjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPW51bGxdXeEBU3lzdG" +
        "VtLkNvbGxlY3Rpb25zLkdlbmVyaWMuRGljdGlvbmFyeWAyW1tTeXN0ZW0uU3RyaW5nLCBtc2NvcmxpYiwgVmVyc2lvbj00LjAuMC4wLCBDdWx0" +
        "dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldLFtTeXN0ZW0uSW50NjQsIG1zY29ybGliLCBWZXJzaW9uPTQuMC" +
        "4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49Yjc3YTVjNTYxOTM0ZTA4OV1dAgAAAAkDAAAACQQAAAAEAwAAAN4BU3lzdGVt" +
        "LkNvbGxlY3Rpb25zLkdlbmVyaWMuRGljdGlvbmFyeWAyW1tTeXN0ZW0uU3RyaW5nLCBtc2NvcmxpYiwgVmVyc2lvbj00LjAuMC4wLCBDdWx0dX" +
        "JlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldLFtNZXRhS2l0LkVudGl0aWVzLlF1b3RlLCBNZXRhS2l0LCBWZXJz" +
        "aW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bnVsbF1dBAAAAAdWZXJzaW9uCENvbXBhcmVyCEhhc2hTaXplDU" +
        "tleVZhbHVlUGFpcnMAAwADCJIBU3lzdGVtLkNvbGxlY3Rpb25zLkdlbmVyaWMuR2VuZXJpY0VxdWFsaXR5Q29tcGFyZXJgMVtbU3lzdGVtLlN0" +
        "cmluZywgbXNjb3JsaWIsIFZlcnNpb249NC4wLjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZXlUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XV" +
        "0I4gFTeXN0ZW0uQ29sbGVjdGlvbnMuR2VuZXJpYy5LZXlWYWx1ZVBhaXJgMltbU3lzdGVtLlN0cmluZywgbXNjb3JsaWIsIFZlcnNpb249NC4w" +
        "LjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZXlUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XSxbTWV0YUtpdC5FbnRpdGllcy5RdW90ZSwgTW" +
        "V0YUtpdCwgVmVyc2lvbj0wLjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPW51bGxdXVtdAQAAAAkFAAAAAwAAAAkGAAAA" +
        "BAQAAADhAVN5c3RlbS5Db2xsZWN0aW9ucy5HZW5lcmljLkRpY3Rpb25hcnlgMltbU3lzdGVtLlN0cmluZywgbXNjb3JsaWIsIFZlcnNpb249NC" +
        "4wLjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZXlUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XSxbU3lzdGVtLkludDY0LCBtc2NvcmxpYiwg" +
        "VmVyc2lvbj00LjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldXQQAAAAHVmVyc2lvbghDb2" +
        "1wYXJlcghIYXNoU2l6ZQ1LZXlWYWx1ZVBhaXJzAAMAAwiSAVN5c3RlbS5Db2xsZWN0aW9ucy5HZW5lcmljLkdlbmVyaWNFcXVhbGl0eUNvbXBh" +
        "cmVyYDFbW1N5c3RlbS5TdHJpbmcsIG1zY29ybGliLCBWZXJzaW9uPTQuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49Yj" +
        "c3YTVjNTYxOTM0ZTA4OV1dCOUBU3lzdGVtLkNvbGxlY3Rpb25zLkdlbmVyaWMuS2V5VmFsdWVQYWlyYDJbW1N5c3RlbS5TdHJpbmcsIG1zY29y" +
        "bGliLCBWZXJzaW9uPTQuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49Yjc3YTVjNTYxOTM0ZTA4OV0sW1N5c3RlbS5Jbn" +
        "Q2NCwgbXNjb3JsaWIsIFZlcnNpb249NC4wLjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZXlUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XV1b" +
        "XQEAAAAJBQAAAAMAAAAJCAAAAAQFAAAAkgFTeXN0ZW0uQ29sbGVjdGlvbnMuR2VuZXJpYy5HZW5lcmljRXF1YWxpdHlDb21wYXJlcmAxW1tTeX" +
        "N0ZW0uU3RyaW5nLCBtc2NvcmxpYiwgVmVyc2lvbj00LjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkz" +
        "NGUwODldXQAAAAAHBgAAAAABAAAAAQAAAAPgAVN5c3RlbS5Db2xsZWN0aW9ucy5HZW5lcmljLktleVZhbHVlUGFpcmAyW1tTeXN0ZW0uU3RyaW" +
        "5nLCBtc2NvcmxpYiwgVmVyc2lvbj00LjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldLFtN" +
        "ZXRhS2l0LkVudGl0aWVzLlF1b3RlLCBNZXRhS2l0LCBWZXJzaW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bn" +
        "VsbF1dBPf////gAVN5c3RlbS5Db2xsZWN0aW9ucy5HZW5lcmljLktleVZhbHVlUGFpcmAyW1tTeXN0ZW0uU3RyaW5nLCBtc2NvcmxpYiwgVmVy" +
        "c2lvbj00LjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldLFtNZXRhS2l0LkVudGl0aWVzLl" +
        "F1b3RlLCBNZXRhS2l0LCBWZXJzaW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bnVsbF1dAgAAAANrZXkFdmFs" +
        "dWUBBBZNZXRhS2l0LkVudGl0aWVzLlF1b3RlAgAAAAYKAAAACUZQVDpzdG9jawkLAAAABwgAAAAAAQAAAAEAAAAD4wFTeXN0ZW0uQ29sbGVjdG" +
        "lvbnMuR2VuZXJpYy5LZXlWYWx1ZVBhaXJgMltbU3lzdGVtLlN0cmluZywgbXNjb3JsaWIsIFZlcnNpb249NC4wLjAuMCwgQ3VsdHVyZT1uZXV0" +
        "cmFsLCBQdWJsaWNLZXlUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XSxbU3lzdGVtLkludDY0LCBtc2NvcmxpYiwgVmVyc2lvbj00LjAuMC4wLCBDdW" +
        "x0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldXQT0////4wFTeXN0ZW0uQ29sbGVjdGlvbnMuR2VuZXJpYy5L" +
        "ZXlWYWx1ZVBhaXJgMltbU3lzdGVtLlN0cmluZywgbXNjb3JsaWIsIFZlcnNpb249NC4wLjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZX" +
        "lUb2tlbj1iNzdhNWM1NjE5MzRlMDg5XSxbU3lzdGVtLkludDY0LCBtc2NvcmxpYiwgVmVyc2lvbj00LjAuMC4wLCBDdWx0dXJlPW5ldXRyYWws" +
        "IFB1YmxpY0tleVRva2VuPWI3N2E1YzU2MTkzNGUwODldXQIAAAADa2V5BXZhbHVlAQAJBg0AAAADRlBUIbQ0AQAAAAAFCwAAABZNZXRhS2l0Lk" +
        "VudGl0aWVzLlF1b3RlCQAAABc8U3ltYm9sPmtfX0JhY2tpbmdGaWVsZBU8RGF0ZT5rX19CYWNraW5nRmllbGQVPFRpbWU+a19fQmFja2luZ0Zp" +
        "ZWxkFjxDbG9zZT5rX19CYWNraW5nRmllbGQVPE9wZW4+a19fQmFja2luZ0ZpZWxkFTxIaWdoPmtfX0JhY2tpbmdGaWVsZBQ8TG93PmtfX0JhY2" +
        "tpbmdGaWVsZBc8Vm9sdW1lPmtfX0JhY2tpbmdGaWVsZBg8T3BlbkludD5rX19CYWNraW5nRmllbGQBAAAAAAAAAAAICAsLCwsLCwIAAAAJDQAA" +
        "AOnWNAHwSQIAZmbAQjMzvkIAAMFCmpm9QiCylkkAAAAACw==";

    // MetaKit 5 UserIndices graph, serialized once by BinaryFormatter (Mono) in a throwaway program.
    internal const string UserIndices =
        "AAEAAAD/////AQAAAAAAAAAMAgAAAD5NZXRhS2l0LCBWZXJzaW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bn" +
        "VsbAQBAAAAf1N5c3RlbS5Db2xsZWN0aW9ucy5HZW5lcmljLkxpc3RgMVtbTWV0YUtpdC5FbnRpdGllcy5Vc2VySW5kZXgsIE1ldGFLaXQsIFZl" +
        "cnNpb249MC4wLjAuMCwgQ3VsdHVyZT1uZXV0cmFsLCBQdWJsaWNLZXlUb2tlbj1udWxsXV0DAAAABl9pdGVtcwVfc2l6ZQhfdmVyc2lvbgQAAB" +
        "xNZXRhS2l0LkVudGl0aWVzLlVzZXJJbmRleFtdAgAAAAgICQMAAAABAAAAAQAAAAcDAAAAAAEAAAAEAAAABBpNZXRhS2l0LkVudGl0aWVzLlVz" +
        "ZXJJbmRleAIAAAAJBAAAAA0DBQQAAAAaTWV0YUtpdC5FbnRpdGllcy5Vc2VySW5kZXgEAAAAEzxJRD5rX19CYWNraW5nRmllbGQXPFN5bWJvbD" +
        "5rX19CYWNraW5nRmllbGQVPE5hbWU+a19fQmFja2luZ0ZpZWxkHzxTeW1ib2xzSW5JbmRleD5rX19CYWNraW5nRmllbGQBAQEGAgAAAAYFAAAA" +
        "BDdkMWMGBgAAAAVeQkFOSwYHAAAAC05nw6JuIGjDoG5nCQgAAAARCAAAAAIAAAAGCQAAAANWQ0IGCgAAAANCSUQL";

    // MetaKit 5 Symbols graph, serialized once by BinaryFormatter (Mono) in a throwaway program.
    internal const string Symbols =
        "AAEAAAD/////AQAAAAAAAAAMAgAAAD5NZXRhS2l0LCBWZXJzaW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bn" +
        "VsbAQBAAAAgAFTeXN0ZW0uQ29sbGVjdGlvbnMuR2VuZXJpYy5MaXN0YDFbW01ldGFLaXQuRW50aXRpZXMuU3ltYm9sSXRlbSwgTWV0YUtpdCwg" +
        "VmVyc2lvbj0wLjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPW51bGxdXQMAAAAGX2l0ZW1zBV9zaXplCF92ZXJzaW9uBA" +
        "AAHU1ldGFLaXQuRW50aXRpZXMuU3ltYm9sSXRlbVtdAgAAAAgICQMAAAACAAAAAgAAAAcDAAAAAAEAAAAEAAAABBtNZXRhS2l0LkVudGl0aWVz" +
        "LlN5bWJvbEl0ZW0CAAAACQQAAAAJBQAAAA0CBQQAAAAbTWV0YUtpdC5FbnRpdGllcy5TeW1ib2xJdGVtBQAAABc8U3ltYm9sPmtfX0JhY2tpbm" +
        "dGaWVsZBU8TmFtZT5rX19CYWNraW5nRmllbGQZPEV4Y2hhbmdlPmtfX0JhY2tpbmdGaWVsZBw8SUNCSW5kdXN0cnk+a19fQmFja2luZ0ZpZWxk" +
        "FTxUeXBlPmtfX0JhY2tpbmdGaWVsZAEBAQEBAgAAAAYGAAAAA0ZQVAYHAAAACEZQVCBDb3JwBggAAAADSFNYBgkAAAAEOTUwMAYKAAAABXN0b2" +
        "NrAQUAAAAEAAAABgsAAAAACgoKCQoAAAAL";

    // MetaKit 5 SymbolTypes graph, serialized once by BinaryFormatter (Mono) in a throwaway program.
    internal const string SymbolTypes =
        "AAEAAAD/////AQAAAAAAAAAMAgAAAD5NZXRhS2l0LCBWZXJzaW9uPTAuMC4wLjAsIEN1bHR1cmU9bmV1dHJhbCwgUHVibGljS2V5VG9rZW49bn" +
        "VsbAQBAAAAgAFTeXN0ZW0uQ29sbGVjdGlvbnMuR2VuZXJpYy5MaXN0YDFbW01ldGFLaXQuRW50aXRpZXMuU3ltYm9sVHlwZSwgTWV0YUtpdCwg" +
        "VmVyc2lvbj0wLjAuMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPW51bGxdXQMAAAAGX2l0ZW1zBV9zaXplCF92ZXJzaW9uBA" +
        "AAHU1ldGFLaXQuRW50aXRpZXMuU3ltYm9sVHlwZVtdAgAAAAgICQMAAAACAAAAAgAAAAcDAAAAAAEAAAAEAAAABBtNZXRhS2l0LkVudGl0aWVz" +
        "LlN5bWJvbFR5cGUCAAAACQQAAAAJBQAAAA0CBQQAAAAbTWV0YUtpdC5FbnRpdGllcy5TeW1ib2xUeXBlBQAAABU8VHlwZT5rX19CYWNraW5nRm" +
        "llbGQZPFByaW9yaXR5PmtfX0JhY2tpbmdGaWVsZBU8TmFtZT5rX19CYWNraW5nRmllbGQXPEhhc0VPRD5rX19CYWNraW5nRmllbGQcPEhhc0lu" +
        "dHJhZGF5PmtfX0JhY2tpbmdGaWVsZAEAAQAACAEBAgAAAAYGAAAABXN0b2NrAQAAAAYHAAAADEPhu5UgcGhp4bq/dQEBAQUAAAAEAAAABggAAA" +
        "AFaW5kZXgCAAAABgkAAAAKQ2jhu4kgc+G7kQEACw==";
}
