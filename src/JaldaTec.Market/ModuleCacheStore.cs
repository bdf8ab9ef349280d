using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaldaTec.Loader;

namespace JaldaTec.Market
{
    /// <summary>JSON root of <c>/modules</c>.</summary>
    public sealed class LicensedResponse
    {
        public LicensedModule[]? Modules { get; set; }
    }

    /// <summary>One module this machine may download: blob URL, AES key/IV and the plaintext SHA-256.</summary>
    public sealed class LicensedModule
    {
        public string Url { get; set; } = "";
        public string Key { get; set; } = "";
        public string Iv { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Name { get; set; } = "";
        public string? AssemblyName { get; set; }
        public string? Version { get; set; }
        public string? TabName { get; set; }
        public string? GroupPath { get; set; }
        public string? ButtonName { get; set; }
        public string? IconUrl { get; set; }
        public string? Description { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>One module in the offline cache; its encrypted blob is <see cref="File"/>.</summary>
    public sealed class CachedModule
    {
        public string Name { get; set; } = "";
        public string? AssemblyName { get; set; }
        /// <summary>Blob file name inside the cache folder.</summary>
        public string? File { get; set; }
        public string Key { get; set; } = "";
        public string Iv { get; set; } = "";
        public string? Sha256 { get; set; }
        public string? TabName { get; set; }
        public string? GroupPath { get; set; }
        public string? ButtonName { get; set; }
        public string? IconUrl { get; set; }
        public string? Description { get; set; }
        public string? Version { get; set; }
        /// <summary>End of the licence; null = perpetual.</summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>The licence end has passed (a time without zone counts as UTC).</summary>
        [JsonIgnore]
        public bool IsExpired => ExpiresAt.HasValue
                                 && MarketItemVersion.AsUtc(ExpiresAt.Value).ToUniversalTime() <= DateTime.UtcNow;
    }

    /// <summary>What the cache knows: for which machine, when last confirmed online, and the modules.</summary>
    public sealed class ModuleCacheState
    {
        public string MachineId { get; set; } = "";
        public DateTime LastOnlineCheckUtc { get; set; }
        public List<CachedModule>? Modules { get; set; }
    }

    /// <summary>
    /// Offline module cache of one product: <c>state.json</c> plus the <c>.aes</c> blobs under
    /// <c>%LocalAppData%/JaldaTec/cache/{product}</c>.
    /// </summary>
    public sealed class ModuleCacheStore
    {
        private const string StateFile = "state.json";

        /// <summary>
        /// Case-insensitive names on read. Writing uses no naming policy, so property names keep
        /// their C# casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private readonly string _folder;
        /// <summary>
        /// Per instance: two stores for the same product do not share it.
        /// </summary>
        private readonly object _lock = new object();

        public ModuleCacheStore(string productId)
        {
            // DoNotVerify returns the path even before the folder exists; the folder is made on
            // the first write.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                 Environment.SpecialFolderOption.DoNotVerify);
            // Falls back to the temp folder when no LocalAppData path is known.
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            // Sanitizing keeps the product id one path segment: "a/b" becomes "a_b".
            _folder = Path.Combine(root, "JaldaTec", "cache", Sanitize(productId));
        }

        /// <summary>The saved state, or null when missing, unreadable or saved for another machine.</summary>
        public ModuleCacheState? Load(string machineId)
        {
            var path = Path.Combine(_folder, StateFile);
            try
            {
                string text;
                lock (_lock)
                {
                    if (!System.IO.File.Exists(path)) return null;
                    text = System.IO.File.ReadAllText(path, Encoding.UTF8);
                }
                // Parsing happens outside the lock; only the file read is serialized.
                var state = JsonSerializer.Deserialize<ModuleCacheState>(text, JsonOpts);
                if (state == null) return null;
                // Case-insensitive. A cache stamped for another machine is treated as absent, not
                // deleted.
                return string.Equals(state.MachineId, machineId, StringComparison.OrdinalIgnoreCase) ? state : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                JaldaTecLog.Warn("Không đọc được cache module: " + ex.Message);
                return null;
            }
        }

        /// <summary>Writes the state, stamped with <paramref name="machineId"/>.</summary>
        public void Save(ModuleCacheState state, string machineId)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // Overwrites MachineId on the passed object. Null is stored as "", which Load matches
            // only for an empty machine id.
            state.MachineId = machineId ?? "";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOpts);
            // Serialized outside the lock; only the write is under it.
            lock (_lock) WriteAtomic(Path.Combine(_folder, StateFile), bytes);
        }

        /// <summary>
        /// A blank name is "not there" rather than resolving to the folder itself.
        /// </summary>
        public bool BlobExists(string? file)
            => !string.IsNullOrWhiteSpace(file) && System.IO.File.Exists(BlobPath(file));

        /// <summary>
        /// Throws when the blob file is absent.
        /// </summary>
        public byte[] ReadBlob(string file) => System.IO.File.ReadAllBytes(BlobPath(file));

        public void SaveBlob(string file, byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            WriteAtomic(BlobPath(file), bytes);
        }

        /// <summary>Deletes the state and every blob of this product.</summary>
        public void Clear()
        {
            lock (_lock)
            {
                try
                {
                    // Removes the whole product folder; WriteAtomic recreates it on the next
                    // write.
                    if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A partial delete is logged, not thrown.
                    JaldaTecLog.Warn("Không xoá hết được cache module: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A safe file name from a module name: letters, digits, '-', '_' and '.' are kept, anything
        /// else becomes '_'; dots at either end are dropped; blank gives "module".
        /// </summary>
        public static string Sanitize(string name)
        {
            var sb = new StringBuilder();
            // Null counts as empty and gives "module". Example: " my mod.dll " gives "my_mod.dll".
            // IsLetterOrDigit also keeps non-ASCII letters.
            foreach (var c in (name ?? "").Trim())
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            // Dropping the end dots rules out "." and "..": ".." becomes "" and then "module", and
            // "..x.." becomes "x".
            var result = sb.ToString().Trim('.');
            return result.Length == 0 ? "module" : result;
        }

        // The file name only, so a name can never leave the cache folder.
        private string BlobPath(string file) => Path.Combine(_folder, Path.GetFileName(file ?? ""));

        private void WriteAtomic(string path, byte[] bytes)
        {
            // Recreates the folder on demand, also after Clear.
            Directory.CreateDirectory(_folder);
            var temp = path + ".tmp";
            // The whole file goes to ".tmp" first, so a crash mid-write leaves the old file in
            // place instead of a truncated one.
            System.IO.File.WriteAllBytes(temp, bytes);
            // Overwrite replaces the previous file. A ".tmp" left by an interrupted write is
            // overwritten next time.
            System.IO.File.Move(temp, path, overwrite: true);
        }
    }
}
