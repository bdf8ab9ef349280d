/*
 * Holds command-group and command metadata with Vietnamese, English and Japanese strings, and
 * picks one by UiLanguage. Text falls back to Vietnamese, and Label falls back to the English
 * label.
 */
namespace JaldaTec.Kernel.Ui;

public sealed class CommandGroup
{
    public CommandGroup(string id, string vi, string en, string ja) { Id = id; Vi = vi; En = en; Ja = ja; }
    public string Id { get; }
    public string Vi { get; }
    public string En { get; }
    public string Ja { get; }
    /// <summary>
    /// Any language other than En or Ja, Vi included, returns Vi.
    /// </summary>
    public string Text(UiLanguage l) => l switch { UiLanguage.En => En, UiLanguage.Ja => Ja, _ => Vi };
}

public sealed class CommandInfo
{
    public CommandInfo(string name, string group, string labelEn, string vi, string en, string ja)
    { Name = name; Group = group; LabelEn = labelEn; Vi = vi; En = en; Ja = ja; }
    public string Name { get; }
    public string Group { get; }
    public string LabelEn { get; }
    /// <summary>
    /// Only this assembly can set these labels. They start empty, so Label returns LabelEn until
    /// they are assigned.
    /// </summary>
    public string LabelVi { get; internal set; } = "";
    public string LabelJa { get; internal set; } = "";
    /// <summary>Non-empty when this command is an alias of another; such commands are hidden.</summary>
    public string AliasOf { get; internal set; } = "";
    public bool Hidden => AliasOf.Length > 0;
    public string Vi { get; }
    public string En { get; }
    public string Ja { get; }
    public string Text(UiLanguage l) => l switch { UiLanguage.En => En, UiLanguage.Ja => Ja, _ => Vi };
    public string Label(UiLanguage l)
    {
        var s = l switch { UiLanguage.Vi => LabelVi, UiLanguage.Ja => LabelJa, _ => LabelEn };
        // For example, with Ja selected and LabelJa still "", this returns LabelEn.
        return string.IsNullOrEmpty(s) ? LabelEn : s;
    }
}
