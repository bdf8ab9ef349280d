// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: the command alias table, in memory.
namespace Rhino.ApplicationSettings;

public static class CommandAliasList
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase);

    public static string[] GetNames() { lock (Gate) return Aliases.Keys.ToArray(); }

    public static string? GetMacro(string alias) { lock (Gate) return Aliases.TryGetValue(alias ?? "", out var m) ? m : null; }

    public static bool IsAlias(string alias) { lock (Gate) return Aliases.ContainsKey(alias ?? ""); }

    /// <summary>Adds a new alias; false when the name is empty, holds white space or is taken.</summary>
    public static bool Add(string alias, string macro)
    {
        if (string.IsNullOrEmpty(alias) || alias.Any(char.IsWhiteSpace) || macro is null) return false;
        lock (Gate) return Aliases.TryAdd(alias, macro);
    }

    /// <summary>Changes the macro of an existing alias; false when there is no such alias.</summary>
    public static bool SetMacro(string alias, string macro)
    {
        if (macro is null) return false;
        lock (Gate)
        {
            if (!Aliases.ContainsKey(alias ?? "")) return false;
            Aliases[alias!] = macro;
            return true;
        }
    }

    public static bool Delete(string alias) { lock (Gate) return Aliases.Remove(alias ?? ""); }
}
