namespace TelriDex.MetaKit.Afl.Analysis;

// Kiểu giá trị của biểu thức AFL.
public enum AflType { Unknown, Number, Array, String, Void }

// Mức độ của chẩn đoán.
public enum DiagnosticSeverity { Error, Warning, Info }

/// <summary>Mã ổn định</summary>
public static class DiagnosticCodes
{
    /// <summary>
    /// Agents filter diagnostics and map fixes by these strings, so an existing value must not be
    /// changed or reused for another meaning.
    /// </summary>
    public const string Syntax = "AFL000"; // cú pháp — LỖI
    public const string UnknownFunction = "AFL001"; // tên hàm gõ sai → Invalid ID
    public const string NonAflAlias = "AFL002"; // alias miền dữ liệu
    public const string ArgCount = "AFL003"; // sai số đối số
    public const string Ternary = "AFL004"; // toán tử ba ngôi — KHÔNG TỒN TẠI
    public const string AssignBuiltin = "AFL005"; // gán vào hàm built-in
    public const string Uninitialized = "AFL006"; // tên chưa từng khai báo
    public const string LookAhead = "AFL007"; // dùng dữ liệu tương lai
    public const string ArrayCondition = "AFL008"; // mảng trong if/else
    public const string Purpose = "AFL009"; // mục đích công thức (Filter/Buy/Sell)
    public const string AddColumnString = "AFL010"; // AddColumn cột STRING
    public const string Security = "AFL011"; // Write/Read/Raw/HTTP… — không được phép
    public const string FnDataField = "AFL012"; // GetFundamental nhận field không tồn tại
    public const string ShadowFunction = "AFL013"; // tên trùng hàm built-in
    public const string BarCountBound = "AFL014"; // vòng lặp vượt biên BarCount
    public const string NegativeIndex = "AFL015"; // chỉ số âm
    /// <summary>
    /// AFL016 is the highest code here, and every code is distinct.
    /// </summary>
    public const string SetOptionField = "AFL016"; // SetOption("...") gõ sai trường
}
