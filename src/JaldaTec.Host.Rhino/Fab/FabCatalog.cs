using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTec.Fab;

/// <summary>Tra chuỗi theo ngôn ngữ đang dùng; thiếu bản tiếng Nhật thì dùng bản tiếng Anh.</summary>
public static class FabLang
{
    public static FabLanguage Current { get; set; } = FabLanguage.Vi;

    /// <summary>
    /// Japanese falls back to en when ja is null or empty. Any language other than En or Ja gets
    /// vi.
    /// </summary>
    public static string T(string vi, string en, string ja = null) => Current switch
    {
        FabLanguage.En => en,
        FabLanguage.Ja => string.IsNullOrEmpty(ja) ? en : ja,
        _ => vi,
    };

    /// <summary>Mã ngôn ngữ (vi/en/ja).</summary>
    public static string Code => Current switch
    {
        FabLanguage.En => "en",
        FabLanguage.Ja => "ja",
        _ => "vi",
    };

    public static FabLanguage Parse(string code)
    {
        // Accepts null and matches by prefix, e.g. "en-US" gives En and "JP" gives Ja. Anything
        // else, including an empty string, gives Vi.
        string c = (code ?? "").Trim().ToLowerInvariant();
        if (c.StartsWith("en", StringComparison.Ordinal)) return FabLanguage.En;
        if (c.StartsWith("ja", StringComparison.Ordinal) || c.StartsWith("jp", StringComparison.Ordinal))
        {
            return FabLanguage.Ja;
        }
        return FabLanguage.Vi;
    }

    /// <summary>
    /// NaN shows as a dash. Invariant culture keeps "." as the decimal point, e.g. 1.23456 gives
    /// "1.235" and 2.0 gives "2".
    /// </summary>
    public static string F(double v, string format = "0.###")
        => double.IsNaN(v) ? "—" : v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Chuỗi ba ngôn ngữ; bản hiển thị được tra theo ngôn ngữ đang dùng.</summary>
public readonly struct Tx
{
    public string Vi { get; }
    public string En { get; }
    public string Ja { get; }

    public Tx(string vi, string en, string ja = null)
    {
        Vi = vi;
        En = en;
        Ja = ja;
    }

    /// <summary>Bản theo ngôn ngữ đang dùng.</summary>
    public string Text => FabLang.T(Vi ?? "", En ?? Vi ?? "", Ja);

    public override string ToString() => Text;

    /// <summary>
    /// Resolved at the moment of conversion, so a string taken before a language change keeps the
    /// old language.
    /// </summary>
    public static implicit operator string(Tx t) => t.Text;
}

// Danh mục gia công: dữ liệu thuần, không phụ thuộc giao diện.

/// <summary>Vật liệu: đặc trưng cơ học và tham số uốn/cắt.</summary>
public sealed class MaterialRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string NameJa { get; set; } = "";
    /// <summary>
    /// These defaults apply to any row created without setting the field.
    /// </summary>
    public double DensityGcm3 { get; set; } = 7.85;
    public double TensileMpa { get; set; } = 400.0;
    public double YieldMpa { get; set; } = 250.0;
    public double ModulusGpa { get; set; } = 205.0;
    public double AirBendRadiusFactor { get; set; } = 0.156;
    public double KFactor { get; set; } = 0.42;
    public string CutGroup { get; set; } = "Steel";
    public double PricePerKg { get; set; }
}

/// <summary>Tốc độ cắt cho một nhóm vật liệu ở một chiều dày.</summary>
public sealed class CutSpeedRow
{
    public string Group { get; set; } = "Steel";
    public double ThicknessMm { get; set; }
    public double SpeedMmPerMin { get; set; }
    public double PierceSeconds { get; set; }
    public double GasCostPerMin { get; set; }
}

/// <summary>Máy cắt: thông số chuyển động, đơn giá giờ và bảng tốc độ theo vật liệu.</summary>
public sealed class CutMachineRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double RapidMmPerMin { get; set; } = 60000;
    public double CornerSeconds { get; set; } = 0.1;
    public double HourlyRate { get; set; }
    public List<CutSpeedRow> Speeds { get; set; } = new List<CutSpeedRow>();
}

/// <summary>Máy chấn: lực, chiều dài bàn, các cỡ cối V và chi phí mỗi lần chấn.</summary>
public sealed class PressBrakeRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double TonnageTf { get; set; } = 100.0;
    public double BedLengthMm { get; set; } = 3000.0;
    public List<double> DiesV { get; set; } = new List<double>();
    public double CostPerBend { get; set; }
}

/// <summary>Khổ tấm thương phẩm (bề rộng × chiều dài).</summary>
public sealed class StockSheetRow
{
    public double WidthMm { get; set; }
    public double LengthMm { get; set; }

    public override string ToString() => FabLang.F(WidthMm, "0") + "×" + FabLang.F(LengthMm, "0");
}

/// <summary>Một vai trò DXF: tên layer và mã màu ACI.</summary>
public sealed class DxfRoleRow
{
    public string Role { get; set; } = "";
    public string Layer { get; set; } = "";
    /// <summary>
    /// ACI 7 is also the colour given to roles that Role() creates on the fly.
    /// </summary>
    public int Aci { get; set; } = 7;
}

/// <summary>Một preset xuất DXF — tên và danh sách vai trò.</summary>
public sealed class DxfPresetRow
{
    public string Name { get; set; } = "";
    public List<DxfRoleRow> Roles { get; set; } = new List<DxfRoleRow>();

    /// <summary>Trả đúng vai trò; thiếu thì tạo tạm (không lưu).</summary>
    public DxfRoleRow Role(string role)
    {
        // Role names match case-insensitively. A missing role gets a new row with Layer equal to
        // the role name and ACI 7. It is not added to Roles, so changes to it are not kept.
        DxfRoleRow r = Roles.FirstOrDefault(x => string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase));
        if (r is null)
        {
            r = new DxfRoleRow { Role = role, Layer = role, Aci = 7 };
        }
        return r;
    }
}

/// <summary>Hồ sơ chuẩn bản vẽ: chiều cao chữ, mũi tên, số thập phân, độ dày nét, vân mặt cắt.</summary>
public sealed class DrawingStandardRow
{
    public string Standard { get; set; } = "ISO";
    public double? TextHeight { get; set; }
    public double? ArrowLength { get; set; }
    public string Arrow { get; set; }
    public string DecimalSeparator { get; set; }
    public int? Decimals { get; set; }
    public double? ThickLine { get; set; }
    public double? ThinLine { get; set; }
    public string HatchPattern { get; set; }
}

/// <summary>Toàn bộ danh mục gia công.</summary>
public sealed class FabCatalogData
{
    public int Version { get; set; } = 1;
    public string Language { get; set; } = "vi";
    public string Currency { get; set; } = "VND";
    public string DxfPreset { get; set; } = "JaldaTec";
    public double TextHeightMm { get; set; }
    public string TitleBlockTemplate { get; set; } = "JIS";
    public List<MaterialRow> Materials { get; set; } = new List<MaterialRow>();
    public List<CutMachineRow> CutMachines { get; set; } = new List<CutMachineRow>();
    public List<PressBrakeRow> PressBrakes { get; set; } = new List<PressBrakeRow>();
    public List<StockSheetRow> Sheets { get; set; } = new List<StockSheetRow>();
    public List<double> StockThicknesses { get; set; } = new List<double>();
    public List<DxfPresetRow> DxfPresets { get; set; } = new List<DxfPresetRow>();
    public List<string> ExtraFields { get; set; } = new List<string>();
    public Dictionary<string, string> TitleDefaults { get; set; } = new Dictionary<string, string>();
    public List<string> Removed { get; set; } = new List<string>();
    public List<DrawingStandardRow> DrawingStandards { get; set; } = new List<DrawingStandardRow>();

    public DxfPresetRow Preset(string name = null)
    {
        // A blank name uses the catalog's DxfPreset. An unknown name falls back to the first
        // preset. An empty list falls back to the first preset of the built-in defaults.
        string n = string.IsNullOrWhiteSpace(name) ? DxfPreset : name;
        return DxfPresets.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))
            ?? DxfPresets.FirstOrDefault()
            ?? FabCatalog.Defaults().DxfPresets[0];
    }
}

/// <summary>Kết quả đọc danh mục: dữ liệu, nguồn và chẩn đoán.</summary>
public sealed class FabCatalogLoad
{
    /// <summary>
    /// Starts as the built-in defaults, so a load that fails still has usable data.
    /// </summary>
    public FabCatalogData Data { get; set; } = FabCatalog.Defaults();
    public bool FromFile { get; set; }
    public string Path { get; set; } = "";
    public List<string> Diagnostics { get; } = new List<string>();
}
