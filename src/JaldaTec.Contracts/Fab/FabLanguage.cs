namespace JaldaTec.Fab;

/// <summary>Ngôn ngữ của phần Fab.</summary>
public enum FabLanguage
{
    /// <summary>
    /// Vi is 0, so unset values default to Vi; numbers match UiLanguage.
    /// </summary>
    Vi = 0,
    En = 1,
    Ja = 2,
}
