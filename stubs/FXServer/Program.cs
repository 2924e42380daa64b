// Stand-in for the FXServer console, which cannot be had here: runs <server folder>/server.cfg in
// the CitizenFX.Core stand-in runtime, then console commands from standard input until quit.
//   dotnet run --project stubs/FXServer -- <server folder>
using System;
using CitizenFX.Core;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: FXServer <server folder>");
    return 2;
}
using var server = new Server(args[0], Console.WriteLine);
server.Execute("exec server.cfg");
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    server.Execute(line);
}
return 0;
