using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JaldaTec.Loader
{
    /// <summary>
    /// Cache mô tả module (manifest) cho mỗi DLL, lưu thành file <c>{sha256}.{language}.json</c>
    /// trong một thư mục (mặc định <c>%LocalAppData%\JaldaTec\Manifest</c>).
    /// </summary>
    public sealed class ModuleManifestStore
    {
        /// <param name="directory">Thư mục chứa file <c>{sha256}.{language}.json</c>.</param>
        public ModuleManifestStore(string directory)
        {
            Directory = directory ?? throw new ArgumentNullException(nameof(directory));
        }

        /// <summary>Mặc định: <c>%LocalAppData%\JaldaTec\Manifest</c>.</summary>
        public static string DefaultDirectory => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaTec", "Manifest");

        /// <summary>Thư mục đang dùng.</summary>
        public string Directory { get; }

        /// <summary>Chuẩn hoá language "vi"..; rỗng hoặc sai định dạng → "vi".</summary>
        public static string NormalizeLanguage(string language)
        {
            string s = (language ?? "").Trim().ToLowerInvariant();
            // Accepts 2 to 8 ASCII letters after trimming and lower-casing: " EN " gives "en";
            // "en-US", "x" or an empty value gives "vi".
            if (s.Length < 2 || s.Length > 8 || !s.All(ch => ch >= 'a' && ch <= 'z')) return "vi";
            return s;
        }

        /// <summary>Đường dẫn cache cho một DLL (theo hash + ngôn ngữ), hoặc null nếu hash sai định dạng.</summary>
        public string PathOf(string sha256, string? language)
        {
            // Only 16–128 hex digits pass, so the hash can never carry path separators out of
            // Directory.
            if (!Sha.IsMatch(sha256 ?? "")) return null;
            // For example, a 64-digit hash with language "EN" gives "<hash>.en.json".
            return System.IO.Path.Combine(Directory, sha256.ToLowerInvariant() + "." + NormalizeLanguage(language)
                                                                            + ".json");
        }

        /// <summary>Đọc manifest; <c>null</c> nếu thiếu/hỏng/sai format.</summary>
        public ModuleManifest? TryLoad(string sha256, string? language)
        {
            string? path = PathOf(sha256, language);
            if (path is null) return null;
            try
            {
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                var m = JsonSerializer.Deserialize<ModuleManifest>(json, ModuleManifest.Json);
                if (m is null) return null;
                // The file must match the requested hash (any case), language and format; a
                // renamed or stale file is ignored.
                if (m.Format != ModuleManifest.CurrentFormat) return null;
                if (!string.Equals(m.Sha256, sha256, StringComparison.OrdinalIgnoreCase)) return null;
                if (m.Language != NormalizeLanguage(language)) return null;

                // Remembering the text read here lets a following Save of identical content skip
                // the disk.
                lock (_gate) _known[path] = json;
                return m;
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn($"Manifest module hỏng, bỏ qua ({System.IO.Path.GetFileName(path)}): {ex.Message}");
                return null;
            }
        }

        private static readonly Regex Sha = new(@"^[0-9a-fA-F]{16,128}$");

        private readonly object _gate = new();
        // path → nội dung manifest gần nhất (tránh ghi đè giống hệt nội dung cũ, hạn chế thao tác đĩa).
        private readonly Dictionary<string, string> _known = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Lưu manifest (nguyên tử). Lỗi I/O chỉ ghi warning.</summary>
        public bool Save(ModuleManifest? manifest)
        {
            if (manifest is null) throw new ArgumentNullException(nameof(manifest));
            string? path = PathOf(manifest.Sha256, manifest.Language);
            if (path is null) return false;
            string json = manifest.ToJson();
            try
            {
                // The lock only serializes saves on this instance.
                lock (_gate)
                {
                    // The first check uses memory; the second reads the file when this instance
                    // has not seen it yet. Both return false, meaning nothing was written.
                    if (_known.TryGetValue(path, out string? prev) && prev == json) return false;
                    if (File.Exists(path) && File.ReadAllText(path) == json) { _known[path] = json; return false; }

                    System.IO.Directory.CreateDirectory(Directory);
                    // Writing to a temp file and moving it over the target means readers see
                    // either the old file or the new one whole.
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, json);
                    File.Move(tmp, path, overwrite: true);
                    _known[path] = json;
                    return true;
                }
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn($"Không ghi được manifest module ({System.IO.Path.GetFileName(path)}): {ex.Message}");
                return false;
            }
        }

        /// <summary>Dọn manifest mồ côi: xoá file có sha đầu tên không nằm trong <paramref name="keepSha256"/>.
        /// Trả về số file đã xoá.</summary>
        public int Prune(IEnumerable<string> keepSha256)
        {
            // The keep list is lower-cased to match file names; null or empty entries are ignored.
            var keep = new HashSet<string>((keepSha256 ?? Array.Empty<string>()).Where(s => !string.IsNullOrEmpty(s))
                                                                         .Select(s => s.ToLowerInvariant()));
            int removed = 0;
            try
            {
                if (!System.IO.Directory.Exists(Directory)) return 0;
                foreach (string f in System.IO.Directory.GetFiles(Directory, "*.json"))
                {
                    string name = System.IO.Path.GetFileName(f);
                    int dot = name.IndexOf('.');
                    // The hash is the name before the first dot; names without a dot, or starting
                    // with one, are skipped.
                    string hash = dot <= 0 ? "" : name.Substring(0, dot).ToLowerInvariant();
                    if (hash.Length > 0 && !keep.Contains(hash))
                    {
                        // A locked or protected file is skipped so the rest still get pruned; only
                        // successful deletes are counted.
                        try { File.Delete(f); lock (_gate) _known.Remove(f); removed++; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
            catch (Exception ex) { JaldaTecLog.Warn($"Dọn manifest module lỗi: {ex.Message}"); }
            return removed;
        }
    }
}
