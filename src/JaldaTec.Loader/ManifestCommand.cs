using JaldaTec.Contracts;

namespace JaldaTec.Loader
{
    /// <summary>Một dòng lệnh trong <see cref="ModuleManifest.Commands"/>.</summary>
    public sealed class ManifestCommand
    {
        /// <summary>
        /// Field-for-field copy of ModuleCommand for caching.
        /// </summary>
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public string Group { get; set; } = "";
        public string? CommandName { get; set; }
        public ModuleDocumentScope Documents { get; set; } = ModuleDocumentScope.Any;
        public ModuleSelectionKind Selection { get; set; }
        public ModuleModelRequirement Model { get; set; }
        /// <summary>
        /// System.Text.Json writes this into the manifest file as a base64 string.
        /// </summary>
        public byte[]? Icon { get; set; }
    }
}
