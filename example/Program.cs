/*
 * Runs one Tip125 command given on the command line and prints its result as one line. Main
 * installs a WindowsFormsSynchronizationContext on its STA thread, posts Run to it and then pumps
 * messages with Application.Run. Run therefore starts inside the loop, and its awaits resume on
 * that thread. Once Run has stored its code, ExitThread ends the loop and Main returns that code.
 */
using System.Text.Json.Nodes;

namespace BriviNor;

/// <summary>
/// The library's example: runs one call of <see cref="Tip125"/> on a WinForms UI thread, as the
/// technician's window would, and prints its result.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("Uso: Example.exe IP FINGERPRINT ADMIN_USER ADMIN_PASSWORD identify|read|registered|apply EXPECTED_MAC URL USERNAME PASSWORD|sync EXPECTED_MAC SIP_USERNAME DISPLAY_NAME|restart EXPECTED_MAC");
            return 2;
        }

        var exitCode = 1;
        var context = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(context);
        context.Post(async _ =>
        {
            exitCode = await Run(args);
            Application.ExitThread();
        }, null);
        Application.Run();
        return exitCode;
    }

    private static async Task<int> Run(string[] args)
    {
        try
        {
            using var phone = new Tip125(new FoundPhone(args[0], true, args[1]), args[2], args[3]);
            var ct = CancellationToken.None;
            // A switch arm needs a value, so restart awaits RestartIfIdle and yields the line to
            // print in its place.
            async Task<object> restart()
            {
                await phone.RestartIfIdle(args[5], ct);
                return "Reinício enviado.";
            }

            Console.WriteLine(args[4] switch
            {
                "identify" => await phone.Identify(ct),
                "read" => (await phone.Read(ct)).ToJsonString(),
                "registered" => (await phone.IsRegistered(ct)) ? "true" : "false",
                "apply" => (await phone.Apply(args[5], new JsonObject { ["url"] = args[6], ["username"] = args[7], ["password"] = args[8] }, ct)) ? "true" : "false",
                "sync" => await phone.SynchronizeDownloadedAccount(args[5], args[6], args[7], ct),
                "restart" => await restart(),
                _ => throw new ArgumentException("Comando desconhecido: " + args[4]),
            });
            return 0;
        }
        catch (Exception failure)
        {
            // Any failure prints only its message and gives exit code 1. That includes too few
            // arguments for apply, sync or restart, which read args[5] onward only in their own
            // arm; code 2 is kept for fewer than five arguments.
            Console.Error.WriteLine(failure.Message);
            return 1;
        }
    }
}
