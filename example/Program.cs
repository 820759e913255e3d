// Signs in with a browser code, asks the operations service what it offers and prepares a ticket
// for a local host launch. The one optional argument replaces the bundled base address.
using Talrerel.Launcher.Core;

var configuration = BundledAssets.Configuration();
if (args.Length > 0) configuration = configuration with { ApiBaseUrl = args[0] };
var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALREREL Example");
var access = new AccessService(configuration, Path.Combine(root, "account.json"));
if (access.Current == null)
{
    var login = await access.StartBrowserLogin(CancellationToken.None);
    Console.WriteLine($"Open {login.VerificationUrl} and enter the code {login.UserCode}");
    await access.CompleteBrowserLogin(login, CancellationToken.None);
}
Console.WriteLine("Signed in.");
using (var api = new OperationsApi(configuration, access))
    Console.WriteLine("Capabilities: " + await api.Call("capabilities"));
var launch = new GameLaunchAccess(access, root, Environment.MachineName, configuration);
try { Console.WriteLine("Ticket: " + await launch.Prepare("local-host", CancellationToken.None)); }
catch (Exception e) { Console.WriteLine("Launch refused: " + e.Message); }
