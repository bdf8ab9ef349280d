/*
 * Wraps each material row in a read-only view that fills in defaults for a missing yield, modulus
 * or cut group, and adds a static catalog over FabCatalog.Materials. Find normalizes the input and
 * tries three passes in order: exact Id, then Name prefix, then NameEn prefix. IndexOf turns that
 * match into a list position and falls back to 0.
 */
namespace JaldaTec.Fab
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 材料ビュー。<see cref="MaterialRow"/> を薄くラップして
    /// UI / 板金計算器から素直に読めるようにする。
    /// </summary>
    public sealed class FabMaterial
    {
        /// <summary>
        /// Builds a MaterialRow and chains to the row constructor, so both constructors share the
        /// same null check.
        /// </summary>
        public FabMaterial(string id, string name, double densityGcm3,
                           double tensileMpa, double airBendRadiusFactor,
                           double kFactor)
            : this(new MaterialRow
            {
                Id = id,
                Name = name,
                DensityGcm3 = densityGcm3,
                TensileMpa = tensileMpa,
                AirBendRadiusFactor = airBendRadiusFactor,
                KFactor = kFactor,
            })
        {
        }

        public FabMaterial(MaterialRow row)
        {
            Row = row ?? throw new ArgumentNullException(nameof(row));
        }

        public MaterialRow Row { get; }
        public string Id => Row.Id;
        /// <summary>
        /// FabLang.T receives three candidates: Name (or Id when Name is blank), NameEn (or that
        /// same chain), and NameJa (or null when blank). For example, with Id "X" and a blank Name
        /// and NameEn, the first two candidates are both "X".
        /// </summary>
        public string Name => FabLang.T(
            Fallback(Row.Name, Row.Id),
            Fallback(Row.NameEn, Fallback(Row.Name, Row.Id)),
            string.IsNullOrWhiteSpace(Row.NameJa) ? null : Row.NameJa);
        public double DensityGcm3 => Row.DensityGcm3;
        public double TensileMpa => Row.TensileMpa;

        /// <summary>
        /// 降伏強度 [MPa]。JSON が未指定 or 0 以下のときは
        /// 引張の 0.6 倍にフォールバックする（経験則）。
        /// </summary>
        public double YieldMpa => Row.YieldMpa > 0
            ? Row.YieldMpa
            : Row.TensileMpa * 0.6;

        /// <summary>
        /// ヤング率 [GPa]。JSON 未指定 or 0 以下のとき 205 GPa（鋼）。
        /// </summary>
        public double ModulusGpa => Row.ModulusGpa > 0
            ? Row.ModulusGpa
            : 205.0;

        public double AirBendRadiusFactor => Row.AirBendRadiusFactor;
        public double KFactor => Row.KFactor;

        /// <summary>
        /// kg あたり単価 [円/kg]。JSON で未指定なら 0 を返し、
        /// 紙見積りで「未設定」を明示する運用。
        /// </summary>
        public double PricePerKg => Row.PricePerKg;

        /// <summary>
        /// 切断材質グループ（Steel / Aluminum / Plastic / Rubber）。
        /// 未設定はスチール相当として扱う。
        /// </summary>
        public string CutGroup => string.IsNullOrWhiteSpace(Row.CutGroup) ? "Steel" : Row.CutGroup;

        /// <summary>mm³ 換算の比重。</summary>
        public double DensityKgPerMm3 => DensityGcm3 * 1e-6;

        public override string ToString() => Name;

        private static string Fallback(string value, string fallback)
            => string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// 材料カタログのファサード。データ本体は <see cref="FabCatalog"/> に集約してあり、
    /// JSON 化を進める際もこのクラスの public API は変えない方針。
    /// </summary>
    public static class MaterialCatalog
    {
        public static IReadOnlyList<FabMaterial> All => FabCatalog.Materials;

        /// <summary>
        /// Indexing element 0 requires a non-empty catalog, because an empty list throws here.
        /// </summary>
        public static FabMaterial Default => All[0];

        /// <summary>名前 / Id から検索。見つからなければ null。</summary>
        public static FabMaterial? Find(string? idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName)) return null;
            string key = Normalize(idOrName);
            // An exact Id match wins over any prefix match. A prefix key returns the first
            // material in list order whose normalized name starts with it. For example, "sus-304"
            // becomes "SUS304".
            return All.FirstOrDefault(m => Normalize(m.Id) == key)
                ?? All.FirstOrDefault(m => Normalize(m.Row.Name).StartsWith(key, StringComparison.Ordinal))
                ?? All.FirstOrDefault(m => Normalize(m.Row.NameEn).StartsWith(key, StringComparison.Ordinal));
        }

        /// <summary>ComboBox 向け：既定値・初期選択に使う。</summary>
        public static int IndexOf(string id)
        {
            var m = Find(id);
            // A miss returns 0, the same as a match at position 0. ReferenceEquals works because
            // Find returns an element of All itself.
            if (m is null) return 0;
            for (int i = 0; i < All.Count; i++)
                if (ReferenceEquals(All[i], m)) return i;
            return 0;
        }

        /// <summary>
        /// Null becomes empty, and upper-casing uses the invariant culture so keys match regardless
        /// of locale.
        /// </summary>
        public static string Normalize(string s)
            => new string((s ?? "")
                .Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_')
                .ToArray())
               .ToUpperInvariant();
    }
}
