namespace JaldaTec.Host.Rhino;

/// <summary>
/// Thong tin lien he cua nguoi phat hanh JaldaTec. Chi la thong tin lien he — khong phai
/// mat khau, khong la bi mat.
/// </summary>
internal static class JaldaTecPublisher
{
    public const string Owner = "NGUOI PHAT HANH";
    public const string Email = "SUPPORT@PUBLISHER.EXAMPLE";
    public const string Phone = "0900000000";

    /// <summary>Dong "email · dien thoai" da noi san, dung cho nhan mac dinh.</summary>
    public static string ContactLine => $"{Email} · {Phone}";

    /// <summary>
    /// Built on ContactLine, so changing that format also changes this line.
    /// </summary>
    public static string FullLine => $"{Owner} — {ContactLine}";
}
