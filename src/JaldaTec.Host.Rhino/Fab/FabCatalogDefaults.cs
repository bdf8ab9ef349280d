/*
 * Supplies the fabrication catalogue in use. Materials wraps each row from Defaults() in a
 * FabMaterial on first read and then returns that same list. Defaults() builds a new
 * FabCatalogData on every call, with four sheet materials and one DXF preset. Each material row
 * holds its names in Vietnamese, English and Japanese, its density, strengths, modulus, air-bend
 * radius factor, K-factor and a cut group.
 */
namespace JaldaTec.Fab;

/// <summary>Danh mục gia công đang dùng; mặc định là danh mục xưởng cơ bản.</summary>
public static class FabCatalog
{
    /// <summary>
    /// Null until Materials is first read; the ??= then fills it once, so later changes to what
    /// Defaults() returns do not reach Materials.
    /// </summary>
    private static IReadOnlyList<FabMaterial>? _materials;

    /// <summary>Vật liệu của danh mục hiện tại.</summary>
    public static IReadOnlyList<FabMaterial> Materials =>
        _materials ??= Defaults().Materials.Select(row => new FabMaterial(row)).ToList();

    /// <summary>Danh mục xưởng mặc định: vài vật liệu thường dùng và preset DXF "JaldaTec".</summary>
    public static FabCatalogData Defaults() => new()
    {
        Materials =
        {
            new MaterialRow { Id = "SS400", Name = "Thép SS400", NameEn = "Mild steel SS400", NameJa = "一般構造用鋼 SS400",
                DensityGcm3 = 7.85, TensileMpa = 400, YieldMpa = 245, ModulusGpa = 206, AirBendRadiusFactor = 0.156, KFactor = 0.42, CutGroup = "Steel" },
            new MaterialRow { Id = "SPCC", Name = "Thép cán nguội SPCC", NameEn = "Cold-rolled steel SPCC", NameJa = "冷間圧延鋼板 SPCC",
                DensityGcm3 = 7.85, TensileMpa = 270, YieldMpa = 205, ModulusGpa = 206, AirBendRadiusFactor = 0.156, KFactor = 0.42, CutGroup = "Steel" },
            new MaterialRow { Id = "SUS304", Name = "Inox 304", NameEn = "Stainless steel 304", NameJa = "ステンレス SUS304",
                DensityGcm3 = 7.93, TensileMpa = 520, YieldMpa = 205, ModulusGpa = 193, AirBendRadiusFactor = 0.2, KFactor = 0.44, CutGroup = "Steel" },
            new MaterialRow { Id = "A5052", Name = "Nhôm 5052", NameEn = "Aluminium 5052", NameJa = "アルミ A5052",
                DensityGcm3 = 2.68, TensileMpa = 230, YieldMpa = 195, ModulusGpa = 70, AirBendRadiusFactor = 0.13, KFactor = 0.40, CutGroup = "Aluminum" },
        },
        DxfPresets =
        {
            new DxfPresetRow
            {
                // The only preset. Each role row pairs a role (Cut, Bend, Etch) with a layer name
                // and an AutoCAD colour index.
                Name = "JaldaTec",
                Roles =
                {
                    new DxfRoleRow { Role = "Cut", Layer = "CUT", Aci = 1 },
                    new DxfRoleRow { Role = "Bend", Layer = "BEND", Aci = 5 },
                    new DxfRoleRow { Role = "Etch", Layer = "ETCH", Aci = 3 },
                },
            },
        },
    };
}
