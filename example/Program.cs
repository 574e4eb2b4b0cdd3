// The example host's console: `<dir> [--no-toolkit]`, then one command a line from stdin.
using Example;

var host = new Host();
var dir = args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? ".";
Console.Write(host.Start(dir, !args.Contains("--no-toolkit")));
for (string? line; (line = Console.ReadLine()) != null;)
{
    if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line);
    Console.Write(host.Run(line));
}
