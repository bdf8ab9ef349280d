/*
 * Downloads versioned payload zips from an HTTP server into one folder per payload and version
 * under a local root. It can follow the server's latest version, or fetch a caller-pinned version
 * checked against a caller-supplied hash. Ensure and EnsurePinned validate names and reuse a local
 * folder when it has files. Otherwise they download to a ".zip.part" file, compare its SHA-256,
 * extract into a ".part" staging folder and move that onto the version folder. Several versions
 * can coexist, and InstalledDirectory picks the highest by CompareVersions. The latest version is
 * probed at most once per payload id per instance, through a lock on a shared set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Market
{
    /// <summary>
    /// Client tải gói payload từ máy chủ: hỏi phiên bản mới nhất, so sánh
    /// với bản đang có, tải zip, BẮT BUỘC khớp SHA256 rồi mới giải nén và đổi chỗ thư mục.
    /// </summary>
    public sealed class PayloadStore : IModulePayload
    {
        /// <summary>
        /// Holds one subfolder per payload id, each holding one subfolder per version (e.g.
        /// root/pkg/1.2.10), plus transient ".part" zips and staging folders.
        /// </summary>
        private readonly string _root;
        private readonly string _server;
        /// <summary>
        /// Every probe and download calls this once and disposes the client it gets, so the factory
        /// must hand out an instance that may be disposed.
        /// </summary>
        private readonly Func<HttpClient> _http;
        private const int ProbeSeconds = 4;
        /// <summary>
        /// Payload ids already probed for a newer version, compared case-insensitively, so "Pkg"
        /// and "pkg" share one probe; touched only under lock because instances can be used from
        /// several threads.
        /// </summary>
        private readonly HashSet<string> _probed = new(StringComparer.OrdinalIgnoreCase);

        public PayloadStore(string root, string server, Func<HttpClient>? http = null)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("root is required", nameof(root));
            if (string.IsNullOrWhiteSpace(server)) throw new ArgumentException("server is required", nameof(server));
            _root = root;
            // Trailing slashes are trimmed so the "/api/payloads/..." paths appended later never
            // produce a double slash.
            _server = server.TrimEnd('/');
            _http = http ?? (() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });
        }

        public bool IsReady(string payloadId)
        {
            // Reads only the local disk and never the server; any file-system error, including one
            // caused by an unusable id, reads as not ready.
            try { return InstalledDirectory(payloadId) != null; }
            catch { return false; }
        }

        public PayloadResult Ensure(string payloadId, IProgress<double>? progress, CancellationToken cancel)
        {
            // The id is checked before any use because it becomes both a folder name and a URL
            // segment.
            if (!SafeSegment(payloadId)) return PayloadResult.Failed(UiText.L("Tên gói không hợp lệ."));
            try
            {
                var installed = InstalledDirectory(payloadId);
                // With nothing installed there is no older copy to fall back on, so the download's
                // result, success or failure, is returned as is.
                if (installed == null) return Download(payloadId, progress, cancel);

                // The installed folder's name is the version sent for comparison; after the first
                // probe of this id NewerVersion returns null, so later calls return the installed
                // folder without touching the network.
                var available = NewerVersion(payloadId, Path.GetFileName(installed), cancel);
                if (available == null) return PayloadResult.Ready(installed);

                // Có bản mới: thử tải, thất bại thì KHÔNG cản — vẫn dùng bản đang có. Thà cũ nhưng chạy được
                // còn hơn để một sự cố máy chủ làm tính năng phụ thuộc nó chết theo.
                try { var fresh = Download(payloadId, progress, cancel); return fresh.Success ? fresh : PayloadResult.Ready(installed); }
                catch (OperationCanceledException) { throw; }
                catch { return PayloadResult.Ready(installed); }
            }
            catch (OperationCanceledException) { return PayloadResult.Failed(UiText.L("Đã huỷ.")); }
            catch (Exception ex) { return PayloadResult.Failed(ex.Message); }
        }

        /// <summary>
        /// Tải gói ĐÚNG một phiên bản, và chỉ dùng gói tải về khi nó khớp mã băm đã ghim.
        /// Không bao giờ lấy "bản mới nhất" ở đây — đó là cả ý nghĩa của việc ghim.
        /// </summary>
        public PayloadResult EnsurePinned(string payloadId, string version, string expectedSha256,
            IProgress<double>? progress, CancellationToken cancel)
        {
            if (!SafeSegment(payloadId)) return PayloadResult.Failed(UiText.L("Tên gói không hợp lệ."));
            if (!SafeSegment(version)) return PayloadResult.Failed(UiText.L("Phiên bản gói không hợp lệ."));

            // Trimming and lowercasing first lets a padded or uppercase hash pass IsSha256Hex,
            // which accepts exactly 64 lowercase hex digits.
            var expected = (expectedSha256 ?? "").Trim().ToLowerInvariant();
            if (!IsSha256Hex(expected)) return PayloadResult.Failed(UiText.L("Mã băm ghim không hợp lệ."));

            try
            {
                // Same root/payloadId/version layout Download uses, so a pinned version is also
                // visible to InstalledDirectory.
                var folder = Path.Combine(_root, payloadId, version);
                // Đã có ĐÚNG bản này thì dùng luôn — không hỏi mạng lại mỗi lần khởi động.
                if (HasContent(folder)) return PayloadResult.Ready(folder);
                // A folder that already has files is returned without rehashing; only a fresh
                // download is compared with the expected hash.
                return DownloadPinned(payloadId, version, expected, folder, progress, cancel);
            }
            catch (OperationCanceledException) { return PayloadResult.Failed(UiText.L("Đã huỷ.")); }
            catch (Exception ex) { return PayloadResult.Failed(ex.Message); }
        }

        private PayloadResult DownloadPinned(string payloadId, string version, string expected, string target,
            IProgress<double>? progress, CancellationToken cancel)
        {
            using var http = _http();
            Directory.CreateDirectory(_root);
            // The partial zip sits directly in the root, named id-version, so it never lands
            // inside a payload folder that InstalledDirectory scans.
            var zip = Path.Combine(_root, payloadId + "-" + version + ".zip.part");

            // Lấy ĐÚNG phiên bản đã ghim, không qua /latest — nếu máy chủ trả bản mới hơn, đó là một bản
            // KHÁC và sẽ không khớp mã băm, thay vì lặng lẽ chạy một thứ chưa từng được duyệt.
            var downloadUrl = _server + "/api/payloads/" + Uri.EscapeDataString(payloadId) + "/"
                              + Uri.EscapeDataString(version) + "/download";
            // Completing on headers lets the body stream to disk through CopyWithProgress instead
            // of being buffered in memory first.
            using (var response = http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult())
            {
                // This exception reaches the caller as a Failed result through EnsurePinned's
                // general catch, carrying the HTTP status code.
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(string.Format(
                        UiText.L("Máy chủ không có gói {0} bản {1} (HTTP {2})."),
                        payloadId, version, (int)response.StatusCode));
                // ContentLength can be null, for example with chunked transfer; CopyWithProgress
                // then reports nothing until 0.9.
                var total = response.Content.Headers.ContentLength;
                using var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                using var output = new FileStream(zip, FileMode.Create, FileAccess.Write);
                CopyWithProgress(input, output, total, progress, cancel);
            }

            if (!string.Equals(Sha256(zip), expected, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(zip);
                // KHÔNG giải nén, KHÔNG ghi vào thư mục cài đặt.
                return PayloadResult.Failed(UiText.L("Gói tải về không khớp mã băm đã ghim — hỏng đường truyền, hoặc gói trên máy chủ đã bị đổi. Không giải nén."));
            }

            // Progress runs 0 to 0.85 during the copy, 0.9 once the hash matches, and 1 after the
            // move.
            if (progress != null) progress.Report(0.9);
            var staging = target + ".part";
            // A staging folder left by an interrupted run is removed so its files cannot mix into
            // this extraction.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Extract(zip, staging, cancel);

            // The old folder is deleted only after extraction finished, so a failed extraction
            // leaves any existing target intact.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            // Creates root/payloadId for the first version of an id, since Directory.Move needs
            // the parent to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(staging, target);
            TryDelete(zip);
            if (progress != null) progress.Report(1);
            return PayloadResult.Ready(target);
        }

        private static void CopyWithProgress(Stream source, Stream destination, long? total, IProgress<double>? progress, CancellationToken cancel)
        {
            // Copies in 80 KB chunks and checks the token before every read, so cancellation takes
            // effect between chunks.
            var buffer = new byte[81920];
            long done = 0;
            double lastReported = 0;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                var read = source.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                destination.Write(buffer, 0, read);
                done += read;
                if (progress != null && total != null && total.Value > 0)
                {
                    // Example: total 2,000,000 bytes with 1,000,000 done gives 0.425; a report is
                    // sent only after a rise of at least 0.01, so at most about 85 reports per
                    // download.
                    var current = Math.Min(0.85, (double)done / total.Value * 0.85);
                    if (current - lastReported >= 0.01) { lastReported = current; progress.Report(current); }
                }
            }
        }

        /// <summary>
        /// A folder holding only empty subfolders counts as empty, the same rule InstalledDirectory
        /// applies.
        /// </summary>
        private static bool HasContent(string directory)
            => Directory.Exists(directory) && Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length > 0;

        private static bool IsSha256Hex(string value)
        {
            if (value.Length != 64) return false;
            foreach (var c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        // ---- helpers ----

        /// <summary>Phiên bản MỚI HƠN bản đang có trên máy chủ, hoặc null nếu không có gì đáng tải.</summary>
        private string? NewerVersion(string payloadId, string installed, CancellationToken cancel)
        {
            // Add returns false for an id already in the set, so only the first caller per id
            // reaches the network; the id stays marked even when that probe fails.
            lock (_probed) { if (!_probed.Add(payloadId)) return null; }
            try
            {
                using var http = _http();
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // The probe is capped at four seconds in addition to the caller's token.
                linked.CancelAfter(TimeSpan.FromSeconds(ProbeSeconds));
                var url = _server + "/api/payloads/" + Uri.EscapeDataString(payloadId) + "/latest";
                // A timeout throws OperationCanceledException while the caller's token is not
                // cancelled, so the catch-all turns it into null; only a caller cancellation
                // propagates.
                using var response = http.GetAsync(url, linked.Token).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode) return null;
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(body);
                var latest = doc.RootElement.GetProperty("version").GetString() ?? "";
                if (!SafeSegment(latest)) return null;
                // Example: latest "1.2.10" against installed "1.2.9" compares as 1 and is offered;
                // an equal or older version gives null.
                if (CompareVersions(latest, installed) <= 0) return null;
                // Thư mục của bản mới đã có sẵn → đừng tải lại.
                if (Directory.Exists(Path.Combine(_root, payloadId, latest))) return null;
                return latest;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch { return null; }   // mạng hỏng = không có bản mới, không phải lỗi
        }

        /// <summary>So phiên bản kiểu 1.2.9 &lt; 1.2.10; có phần không phải số thì so theo chuỗi.</summary>
        private static int CompareVersions(string left, string right)
        {
            // Parts are compared as integers, a missing part counting as 0: "1.2" equals "1.2.0",
            // and "1.2.10" beats "1.2.9" at the third part. A reached part that fails
            // int.TryParse, e.g. "1.2-beta", switches to an ordinal comparison of the whole
            // strings.
            var l = left.Split('.');
            var r = right.Split('.');
            for (var i = 0; i < Math.Max(l.Length, r.Length); i++)
            {
                var x = 0;
                var y = 0;
                if (i < l.Length && !int.TryParse(l[i], out x)) return string.CompareOrdinal(left, right);
                if (i < r.Length && !int.TryParse(r[i], out y)) return string.CompareOrdinal(left, right);
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        private PayloadResult Download(string payloadId, IProgress<double>? progress, CancellationToken cancel)
        {
            using var http = _http();
            // Version and hash both come from this reply, so the version downloaded is whatever
            // the server names now, not necessarily what NewerVersion saw.
            var probeUrl = _server + "/api/payloads/" + Uri.EscapeDataString(payloadId) + "/latest";
            string json;
            using (var latestResponse = http.GetAsync(probeUrl, cancel).GetAwaiter().GetResult())
            {
                latestResponse.EnsureSuccessStatusCode();
                json = latestResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            using var doc = JsonDocument.Parse(json);
            var version = doc.RootElement.GetProperty("version").GetString() ?? "";
            // The hash is lowercased here, and the next checks look only at its length before
            // anything is downloaded.
            var expected = (doc.RootElement.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
            if (!SafeSegment(version)) return PayloadResult.Failed(UiText.L("Máy chủ trả về phiên bản không hợp lệ."));
            if (expected.Length != 64) return PayloadResult.Failed(UiText.L("Máy chủ không kèm mã băm."));

            Directory.CreateDirectory(_root);
            var zip = Path.Combine(_root, payloadId + "-" + version + ".zip.part");
            var downloadUrl = _server + "/api/payloads/" + Uri.EscapeDataString(payloadId) + "/"
                              + Uri.EscapeDataString(version) + "/download";
            using (var response = http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                using var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                using var output = new FileStream(zip, FileMode.Create, FileAccess.Write);
                // No progress is reported during this copy; it jumps to 0.5 after the hash check
                // and to 1 at the end.
                input.CopyToAsync(output, 81920, cancel).GetAwaiter().GetResult();
            }

            if (!string.Equals(Sha256(zip), expected, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(zip);
                return PayloadResult.Failed(UiText.L("Gói tải về không khớp mã băm — có thể hỏng đường truyền. Hãy thử lại."));
            }

            if (progress != null) progress.Report(0.5);
            var target = Path.Combine(_root, payloadId, version);
            var staging = target + ".part";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Extract(zip, staging, cancel);
            // An existing folder for this version is replaced only after extraction into staging
            // succeeded.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(staging, target);
            TryDelete(zip);
            if (progress != null) progress.Report(1);
            return PayloadResult.Ready(target);
        }

        /// <summary>
        /// Each entry is resolved to a full path and must stay under the destination; an entry such
        /// as "../x" throws and aborts extraction, leaving a staging folder that the next run
        /// deletes.
        /// </summary>
        private static void Extract(string zipPath, string destination, CancellationToken cancel)
        {
            Directory.CreateDirectory(destination);
            var root = Path.GetFullPath(destination);
            // The trailing separator keeps a sibling such as "…\1.0.partX" from passing the prefix
            // test meant for "…\1.0.part".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) root += Path.DirectorySeparatorChar;
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                // An entry with an empty Name is a directory entry such as "lib/", so only the
                // folder is created.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    var dir = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(UiText.L("Gói chứa đường dẫn ra ngoài thư mục đích."));
                    Directory.CreateDirectory(dir);
                }
                else
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(UiText.L("Gói chứa đường dẫn ra ngoài thư mục đích."));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Overwrite is on, so when a name appears twice the later entry wins.
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>Bản ĐƯỢC DÙNG: thư mục phiên bản mới nhất sẵn trong máy. Giữ nhiều bản, tải bản mới thì
        /// bản đang chạy trong tiến trình không bị đổi dưới chân.</summary>
        private string? InstalledDirectory(string payloadId)
        {
            var payloadDir = Path.Combine(_root, payloadId);
            if (!Directory.Exists(payloadDir)) return null;
            string? best = null;
            foreach (var dir in Directory.GetDirectories(payloadDir))
            {
                // Staging and empty folders are skipped so a half-finished extraction is never
                // chosen.
                if (dir.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                if (Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length == 0) continue;
                // Example: with folders 1.2.9 and 1.2.10 present, 1.2.10 wins because
                // CompareVersions compares the last part numerically.
                if (best == null || CompareVersions(Path.GetFileName(dir), Path.GetFileName(best)) > 0) best = dir;
            }
            return best;
        }

        private static string Sha256(string path)
        {
            using var sha = SHA256.Create();
            using var s = File.OpenRead(path);
            // Yields 64 lowercase hex characters, the form IsSha256Hex and both hash comparisons
            // expect.
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Rejects blank values, characters invalid in file names (directory separators among them)
        /// and any "..", so a value stays a single folder level under the root.
        /// </summary>
        private static bool SafeSegment(string value)
            => !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && value != "." && value != ".." && value.IndexOf("..", StringComparison.Ordinal) < 0;

        private static void TryDelete(string path)
        {
            // Failures are ignored; a leftover zip for the same id and version is overwritten by
            // FileMode.Create on the next download.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
