/*
 * STAND-IN for the launcher's outside services (the tester service, its Discord sign-in, and the
 * launcher and bridge feeds), on 127.0.0.1 only. See AccessService.cs.
 *
 *   dotnet run --project stubs/AccessService -- --port 5199 [--files DIR] [--name NAME] [--sign-in-takes S]
 *
 * --port   the loopback port (default 5199); the launcher's --access-url is http://127.0.0.1:PORT/
 * --files  a folder served under http://127.0.0.1:PORT/files/ (for --launcher-feed and --bridge-feed)
 * --name   the Discord name a sign-in completes with (default Tester)
 * --sign-in-takes  seconds the player spends on "Discord" after the start page opens (default 0),
 *          so that a run can show the launcher waiting and its Cancel
 * Runs until Ctrl+C.
 *
 *   dotnet run --project stubs/AccessService -- --sign FILE --key PRIVATE-KEY-FILE
 *
 * writes FILE.sig (base64 Ed25519, as the launcher reads feeds) with the base64 private key that
 * examples/Publish writes, and exits: for making signed releases.<channel>.json and installers.json.
 */
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Stubs;

string? Option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

if (Option("--sign") is { } signed && Option("--key") is { } key)
{
    var privateKey = Convert.FromBase64String(File.ReadAllText(key).Trim());
    File.WriteAllText(signed + ".sig", Convert.ToBase64String(ManifestSigning.Sign(File.ReadAllBytes(signed), privateKey)));
    return;
}

var port = int.TryParse(Option("--port"), out var given) ? given : 5199;
var takes = TimeSpan.FromSeconds(int.TryParse(Option("--sign-in-takes"), out var seconds) ? seconds : 0);
using var service = new AccessService(port, Option("--files"), Option("--name") ?? "Tester", takes);
Console.WriteLine($"Access stand-in on {service.Uri} (files under {service.Files}). Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
