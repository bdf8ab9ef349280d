namespace JaldaTec.Kernel.Ui;

/// <summary>Ngôn ngữ giao diện.</summary>
public enum UiLanguage
{
    /// <summary>
    /// Vi is 0, the default; numbers match FabLanguage member for member.
    /// </summary>
    Vi = 0,
    En = 1,
    Ja = 2,
}
