// The Tripo stand-in run as a program, beside the editor (LANDENOR_TRIPO_URL points it here):
//   dotnet run --project stubs/TripoServer -- <port> <key>
// serves 127.0.0.1:<port> until stopped. Its account is unpaid: the balance stays at zero, so
// every generation is refused for want of credits.
using TripoServer;

if (args.Length != 2 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("usage: TripoServer <port> <key>"); return 1; }
using var server = new TripoStandIn(args[1], 0, port);
Console.WriteLine($"Tripo stand-in at {server.Url}, balance 0. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
return 0;
