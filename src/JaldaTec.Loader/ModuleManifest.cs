/*
 * Converts a loaded module's description into a flat, JSON-serializable snapshot and back, so the
 * module can be described again without loading its DLL. From copies requirements, commands and
 * panel settings into plain properties. It lowercases the hash and normalizes the language with
 * ModuleManifestStore.NormalizeLanguage, which must match the key the store later builds and
 * checks. ToDescription reverses the mapping into a description with no instance and FromManifest
 * set. ToJson and the store's TryLoad share one options object, so written and read JSON use the
 * same settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaldaTec.Contracts;

namespace JaldaTec.Loader
{
    /// <summary>
    /// Bản tóm tắt của <see cref="ModuleLoader.ModuleDescription"/> để lưu trong cache. Chỉ chứa
    /// metadata tĩnh (không code), cho phép dựng lại mô tả module mà không cần Describe DLL gốc.
    ///
    /// <para>KEY cache:</para> SHA-256 của file DLL + ngôn ngữ.
    /// </summary>
    public sealed class ModuleManifest
    {
        /// <summary>Bump khi đổi schema để bỏ cache cũ.</summary>
        public const int CurrentFormat = 1;

        /// <summary>
        /// Defaults to CurrentFormat on new and deserialized objects; TryLoad discards a file whose
        /// value differs.
        /// </summary>
        [JsonPropertyName("format")]        public int    Format { get; set; } = CurrentFormat;
        /// <summary>
        /// Stored lowercase by From; TryLoad compares it to the requested hash ignoring case and
        /// rejects a mismatch.
        /// </summary>
        [JsonPropertyName("sha256")]        public string Sha256 { get; set; } = "";
        /// <summary>
        /// Holds the normalized code, for example " EN" becomes "en" and "" becomes "vi"; TryLoad
        /// requires an exact match with the normalized request.
        /// </summary>
        [JsonPropertyName("language")]      public string Language { get; set; } = "";
        [JsonPropertyName("documents")]     public ModuleDocumentScope Documents { get; set; } = ModuleDocumentScope.Any;
        /// <summary>Loại selection module cần.</summary>
        [JsonPropertyName("selection")]     public ModuleSelectionKind Selection { get; set; }
        [JsonPropertyName("model")]         public ModuleModelRequirement Model { get; set; }
        /// <summary>
        /// Has no default and is copied as-is, so it can be null.
        /// </summary>
        [JsonPropertyName("commandName")]   public string CommandName { get; set; }

        /// <summary>
        /// Records whether the description had a command set at all, separately from Commands, so a
        /// set with zero commands still comes back as a set rather than null.
        /// </summary>
        [JsonPropertyName("multi")]         public bool   IsMultiCommand { get; set; }
        [JsonPropertyName("tabName")]       public string TabName { get; set; } = "";
        /// <summary>
        /// Null entries are dropped by From; each entry carries its own requirements and icon
        /// bytes.
        /// </summary>
        [JsonPropertyName("commands")]      public List<ManifestCommand> Commands { get; set; } = new List<ManifestCommand>();

        /// <summary>
        /// Panel flag and tab name are copied straight through, with a null tab name stored as "".
        /// </summary>
        [JsonPropertyName("panel")]         public bool   HasPanel { get; set; }
        [JsonPropertyName("panelTab")]      public string PanelTabName { get; set; } = "";

        /// <summary>Tạo manifest từ <see cref="ModuleLoader.ModuleDescription"/> gốc (gọi sau Describe).</summary>
        public static ModuleManifest From(string sha256, string language, ModuleLoader.ModuleDescription d)
        {
            // A null sha256 is kept as "", which PathOf rejects, so such a manifest can never be
            // saved.
            if (d is null) throw new System.ArgumentNullException(nameof(d));
            // A missing Requirements is replaced by a fresh default instance, so the copied fields
            // take that type's defaults.
            ModuleLoader.ModuleRequirements req = d.Requirements ?? new ModuleLoader.ModuleRequirements();
            return new ModuleManifest
            {
                Sha256       = (sha256 ?? "").ToLowerInvariant(),
                Language     = ModuleManifestStore.NormalizeLanguage(language),
                Documents    = req.Documents,
                Selection    = req.Selection,
                Model        = req.Model,
                CommandName  = req.CommandName,
                IsMultiCommand = d.Commands is not null,
                TabName      = d.Commands?.TabName ?? "",
                Commands     = (d.Commands?.Commands ?? System.Array.Empty<ModuleCommand>())
                               .Where(c => c is not null)
                               .Select(c => new ManifestCommand
                               {
                                   Id = c.Id ?? "",
                                   Label = c.Label ?? "",
                                   Tooltip = c.Tooltip ?? "",
                                   Group = c.Group ?? "",
                                   CommandName = c.CommandName,
                                   Documents = c.SupportedDocuments,
                                   Selection = c.RequiredSelection,
                                   Model = c.RequiredModel,
                                   Icon = c.IconPng,
                               }).ToList(),
                HasPanel       = d.HasPanel,
                PanelTabName   = d.PanelTabName ?? "",
            };
        }

        /// <summary>Khôi phục <see cref="ModuleLoader.ModuleDescription"/> KHÔNG có Instance, đánh dấu
        /// là lấy từ manifest.</summary>
        public ModuleLoader.ModuleDescription ToDescription()
        {
            // Rebuilds the nested requirements object from the flat fields written by From.
            var req = new ModuleLoader.ModuleRequirements
            {
                Documents   = Documents,
                Selection   = Selection,
                Model       = Model,
                CommandName = CommandName,
            };
            // The result has no Instance; FromManifest = true lets callers tell it from a
            // description produced by a live module.
            return new ModuleLoader.ModuleDescription
            {
                Requirements = req,
                Commands     = !IsMultiCommand ? null : new ModuleLoader.ModuleCommandSet
                {
                    TabName  = TabName ?? "",
                    Commands = (Commands ?? new List<ManifestCommand>())
                               .Select(c => new ModuleCommand
                               {
                                   Id = c.Id ?? "",
                                   Label = c.Label ?? "",
                                   Tooltip = c.Tooltip ?? "",
                                   Group = c.Group ?? "",
                                   CommandName = c.CommandName,
                                   SupportedDocuments = c.Documents,
                                   RequiredSelection = c.Selection,
                                   RequiredModel = c.Model,
                                   IconPng = c.Icon,
                               }).ToList(),
                },
                HasPanel     = HasPanel,
                PanelTabName = PanelTabName ?? "",
                FromManifest = true,
            };
        }

        /// <summary>
        /// Unindented output; Save compares this exact text with the cached and on-disk copies to
        /// skip rewrites, so any change here makes every existing file look different once.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = false };
        /// <summary>
        /// Uses the shared options, keeping the JSON property names set by the attributes above.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this, Json);
    }
}
