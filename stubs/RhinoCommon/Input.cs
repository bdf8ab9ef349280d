// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: prompts take the running script's
// remaining words first, then read standard input; object picking takes the active document's objects.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Object = 12 }

    public static class RhinoGet
    {
        /// <summary>
        /// Asks for a string. A non-empty answer → Success. An empty answer keeps a non-empty
        /// <paramref name="outputString"/> (Success), else gives Nothing when <paramref name="acceptNothing"/>,
        /// else asks again. End of input → Cancel.
        /// </summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var fallback = outputString ?? "";
            while (true)
            {
                Console.Out.Write(fallback.Length > 0 ? $"{prompt} <{fallback}>: " : $"{prompt}: ");
                var line = Answer();
                if (line is null) return Result.Cancel;
                line = line.Trim();
                if (line.Length > 0) { outputString = line; return Result.Success; }
                if (fallback.Length > 0) return Result.Success;
                if (acceptNothing) return Result.Nothing;
            }
        }

        /// <summary>Next word of the running script, else a line of standard input (null at its end). Echoed after the prompt.</summary>
        internal static string? Answer()
        {
            if (CommandLine.TryTake(out var word)) { Console.Out.WriteLine(word); return word; }
            var line = Console.In.ReadLine();
            if (line is null || Console.IsInputRedirected) Console.Out.WriteLine(line ?? "");
            return line;
        }
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>
    /// Picks objects without interaction: every object of the active document that matches
    /// <see cref="GeometryFilter"/> (all when None).
    /// </summary>
    public class GetObject
    {
        private string _prompt = "Select objects";
        private GetResult _result = GetResult.NoResult;
        private ObjRef[] _picked = Array.Empty<ObjRef>();

        public ObjectType GeometryFilter { get; set; } = ObjectType.None;
        public bool GroupSelect { get; set; }

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";

        /// <summary>Object when at least <paramref name="minimumNumber"/> match (at most <paramref name="maximumNumber"/> when &gt; 0; they get selected), else Cancel.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            var found = doc?.Objects.Where(Matches).ToList() ?? new List<RhinoObject>();
            if (maximumNumber > 0 && found.Count > maximumNumber) found = found.Take(maximumNumber).ToList();
            RhinoApp.WriteLine($"{_prompt}: {found.Count} object(s)");
            if (found.Count < Math.Max(minimumNumber, 1))
            {
                _picked = Array.Empty<ObjRef>();
                return _result = found.Count == 0 && minimumNumber <= 0 ? GetResult.Nothing : GetResult.Cancel;
            }
            foreach (var obj in found) obj.Select(true);
            _picked = found.Select(o => new ObjRef(o)).ToArray();
            return _result = GetResult.Object;
        }

        public ObjRef[] Objects() => _picked;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel or GetResult.NoResult => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        private bool Matches(RhinoObject obj) => GeometryFilter == ObjectType.None || (obj.ObjectType & GeometryFilter) != 0;
    }
}
