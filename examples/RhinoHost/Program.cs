// Does Rhino's part for a local run, through the RhinoCommon stand-in: loads the JaldaTec plug-in
// and its commands, prints the outcome of the load, then runs each command line typed on standard
// input through RhinoApp.RunScript until the end of input.
using JaldaTec.Host.Rhino;
using Rhino;
using Rhino.Commands;
using Rhino.Runtime;

var plugIn = new JaldaTecPlugIn();
var result = PlugInHost.LoadPlugIn(plugIn, new Command[] { new RIRunCommand(), new JaldaTecCommand(), new RIPerfReportCommand(), new RILanguageCommand() }, out var error);
Console.WriteLine("JaldaTec load: " + result + (string.IsNullOrEmpty(error) ? "" : " — " + error));
while (Console.ReadLine() is { } line)
    if (line.Trim().Length > 0) RhinoApp.RunScript(line, true);
PlugInHost.Shutdown(plugIn);
