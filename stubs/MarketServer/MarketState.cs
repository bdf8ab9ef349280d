// In-memory state of the JaldaTec server replacement (see Program.cs): modules and their
// stored blobs, seller accounts, sign-in tokens, billing orders, PayOS settings.
// Orders never become paid by themselves: only a test's own call to MarkPaid does that.
using System.Security.Cryptography;
using System.Text;

namespace JaldaTec.MarketServer;

public sealed class MarketState
{
    /// <summary>Percentage of each sale the market owner keeps.</summary>
    public const int OwnerSharePercent = 20;

    internal readonly object Gate = new();
    internal readonly Dictionary<string, ModuleEntry> Modules = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, Seller> Sellers = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, string> Tokens = new(StringComparer.Ordinal);          // token -> sellerId
    internal readonly Dictionary<string, (string SellerId, DateTimeOffset Until)> ResetCodes = new();
    internal readonly Dictionary<long, Order> Orders = new();
    internal readonly Dictionary<string, string> PayOs = new(StringComparer.OrdinalIgnoreCase);   // clientId/apiKey/checksumKey
    internal string AdminPassword;

    public MarketState(string dataFolder, string adminPassword)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        AdminPassword = adminPassword ?? "";
        Directory.CreateDirectory(DataFolder);
    }

    /// <summary>Data folder: blobs/{productId}/*.aes (uploads), payloads/{id}/{version}.zip, icons/.</summary>
    public string DataFolder { get; }

    /// <summary>
    /// Test-only: marks an order paid (the billing stand-in never does). Returns false when the
    /// order is unknown or was cancelled. It grants no licence: licence endpoints still refuse.
    /// </summary>
    public bool MarkPaid(long orderCode)
    {
        lock (Gate)
        {
            if (!Orders.TryGetValue(orderCode, out var o) || o.Cancelled) return false;
            o.PaidAt ??= DateTimeOffset.UtcNow;
            return true;
        }
    }

    internal string BlobFolder(string productId) => Path.Combine(DataFolder, "blobs", productId);

    internal static string Key(string productId, string moduleId) => productId + "/" + moduleId;

    /// <summary>True when an admin password is configured.</summary>
    public bool HasAdmin => AdminPassword.Length > 0;

    internal bool IsAdmin(string? password)
        => AdminPassword.Length > 0 && password != null && SameText(password, AdminPassword);

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    internal long NewOrderCode()
    {
        long code;
        do code = Random.Shared.NextInt64(100_000_000, 999_999_999); while (Orders.ContainsKey(code));
        return code;
    }

    internal static bool SameText(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    internal static bool SafeSegment(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && value.IndexOfAny(new[] { '/', '\\' }) < 0 && !value.Contains("..", StringComparison.Ordinal);
}

internal sealed class ModuleEntry
{
    public required string ProductId { get; init; }
    public required string ModuleId { get; init; }
    public string? OwnerSellerId { get; init; }        // null = published by the market owner
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ModuleVersion> Versions { get; } = new();
    public bool Discontinued { get; set; }
    public string? IconFile { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public string Text(string field) => Fields.TryGetValue(field, out var v) ? v : "";
    public string? TextOrNull(string field) => string.IsNullOrWhiteSpace(Text(field)) ? null : Text(field).Trim();
    public bool Flag(string field) => bool.TryParse(Text(field), out var b) && b;
    public int Number(string field)
        => decimal.TryParse(Text(field), System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var d) ? (int)d : 0;
    public ModuleVersion? Current => Versions.Count == 0 ? null : Versions[^1];
    public string Name => TextOrNull("name") ?? ModuleId;
}

internal sealed record ModuleVersion(string Version, DateTimeOffset CreatedAt, string? ReleaseNotes,
                                     string BlobFile, long Size, string Sha256, string Key, string Iv, string? AssemblyName);

internal sealed class Seller
{
    public required string SellerId { get; init; }
    public required string Email { get; init; }
    public string DisplayName { get; set; } = "";
    public string PayoutInfo { get; set; } = "";
    private byte[] _salt = Array.Empty<byte>();
    private byte[] _hash = Array.Empty<byte>();

    public void SetPassword(string password)
    {
        _salt = RandomNumberGenerator.GetBytes(16);
        _hash = Hash(password, _salt);
    }

    public bool CheckPassword(string? password)
        => password != null && CryptographicOperations.FixedTimeEquals(Hash(password, _salt), _hash);

    private static byte[] Hash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}

internal sealed class Order
{
    public long OrderCode { get; init; }
    public string ProductId { get; init; } = "";
    public string ModuleId { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string Email { get; init; } = "";
    public int Amount { get; init; }
    public int DurationDays { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset? PaidAt { get; set; }
    public bool Cancelled { get; set; }

    public bool Expired => PaidAt == null && !Cancelled && DateTimeOffset.UtcNow > ExpiresAt;
    public string Status => PaidAt != null ? "PAID" : Cancelled ? "CANCELLED" : Expired ? "EXPIRED" : "PENDING";
}
