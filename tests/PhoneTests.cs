/*
 * Tests Tip125 end to end against stubs/Phone, with one server shared by the whole class through
 * an xUnit class fixture. The fixture writes the state file, starts the server as a dotnet child
 * process, takes its certificate fingerprint and starts a thread pumping WinForms messages. Each
 * test rewrites the state from phone.json with its own change and sends its calls to that thread.
 * It then checks results or reads back what the server stored.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace BriviNor;

/// <summary>
/// Starts stubs/Phone on a state file of its own, and a WinForms UI thread on which each call of
/// the public Tip125 runs, as the technician's window would run it.
/// </summary>
public sealed class PhoneFixture : IDisposable
{
    /// <summary>
    /// Four steps up from the test output folder; the paths below expect this to be the folder that
    /// holds stubs.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    private readonly Process server;
    private readonly SynchronizationContext ui;

    public PhoneFixture()
    {
        // Auto-property initializers run before the constructor body, so StateFile already has its
        // name here. Writing the file first gives the server a state before any request reaches
        // it.
        State(_ => { });
        // The output folder's parent is named after the build configuration, Debug for
        // bin/Debug/net10.0/, so the server comes from the same configuration's build.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var phone = Path.Combine(Root, "stubs/Phone/bin", configuration, "net10.0/Phone.dll");
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{phone}\" \"{StateFile}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocks until the server's one startup line, which it prints only after it listens: its
        // URL, a space, then the SHA-256 hash of its certificate.
        Fingerprint = server.StandardOutput.ReadLine()!.Split(' ')[1];
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            ready.SetResult(new WindowsFormsSynchronizationContext());
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ui = ready.Task.Result;
    }

    public string StateFile { get; } = Path.Combine(Path.GetTempPath(), "tip125-phone-" + Guid.NewGuid().ToString("N") + ".json");

    public string Fingerprint { get; }

    /// <summary>Writes the shipped factory state, changed by <paramref name="change"/>.</summary>
    public void State(Action<JsonObject> change)
    {
        var state = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs/Phone/phone.json")))!.AsObject();
        change(state);
        File.WriteAllText(StateFile, state.ToJsonString());
    }

    public JsonObject State() => JsonNode.Parse(File.ReadAllText(StateFile))!.AsObject();

    /// <summary>Runs <paramref name="call"/> on a new Tip125 on the UI thread and disposes it there.</summary>
    public Task<T> Run<T>(Func<Tip125, Task<T>> call, string password = "admin", string? fingerprint = null)
    {
        var result = new TaskCompletionSource<T>();
        ui.Post(async _ =>
        {
            try
            {
                using var phone = new Tip125(new FoundPhone("127.0.0.1", true, fingerprint ?? Fingerprint), "admin", password);
                // The result is set inside the using block, so the awaiting test may resume before
                // this Tip125 is disposed. An exception thrown by call, even before its first
                // await, ends in SetException.
                result.SetResult(await call(phone));
            }
            catch (Exception failure)
            {
                result.SetException(failure);
            }
        }, null);
        return result.Task;
    }

    public void Dispose()
    {
        server.Kill();
        File.Delete(StateFile);
    }
}

/// <summary>Each job of Tip125 end to end against the phone stand-in, then the errors that the phone's answers decide.</summary>
public sealed class PhoneTests(PhoneFixture phone) : IClassFixture<PhoneFixture>
{
    /// <summary>
    /// The expected MAC in colon form; Identify reports the same address as 001A3F123456, the form
    /// the backup file names carry.
    /// </summary>
    private const string Mac = "00:1a:3f:12:34:56";

    private static readonly JsonObject Credentials = new()
    {
        ["url"] = "https://voice.provider.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/",
        ["username"] = "tip-001a3f123456",
        ["password"] = "segredo",
    };

    [Fact]
    public async Task IdentifyReadsTheWanMacAndModel()
    {
        phone.State(_ => { });
        Assert.Equal(new Identity("001A3F123456", "TIP 125i"), await phone.Run(tip => tip.Identify(default)));

        // A start of the browser that is cancelled, and retried once the cancelled start has gone on to
        // finish, reaches the phone again.
        Assert.Equal(new Identity("001A3F123456", "TIP 125i"), await phone.Run(async tip =>
        {
            using var cancel = new CancellationTokenSource();
            var cancelled = tip.Identify(cancel.Token);
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            await Task.Delay(1000);
            return await tip.Identify(default);
        }));
    }

    [Fact]
    public async Task ReadReturnsTheProvisioningForm()
    {
        // Only server is changed; the tftp protocol and none auth asserted below are left at
        // phone.json's values.
        phone.State(state => state["provisioning"]!["server"] = "tftp.example");
        var form = await phone.Run(tip => tip.Read(default));
        Assert.Equal("tftp.example", form["server"]?.ToString());
        Assert.Equal("tftp", form["protocol"]?.ToString());
        Assert.Equal("none", form["auth"]?.ToString());
    }

    [Fact]
    public async Task ApplyWritesTheCredentialsAfterABackupAndThenFindsThePhoneMatching()
    {
        phone.State(_ => { });
        // Taken one second back so that a backup written in the same second still counts. Single
        // then fails if two backups of this MAC fall in that span.
        var started = DateTime.UtcNow.AddSeconds(-1);
        Assert.True(await phone.Run(tip => tip.Apply(Mac, Credentials, default)));
        var provisioning = phone.State()["provisioning"]!;
        // From the URL in Credentials, the scheme https becomes protocol, the host becomes server,
        // and the rest, with its trailing slash, becomes path. Auth turns from none to username.
        Assert.Equal(["https", "voice.provider.example", "/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/", "username", "tip-001a3f123456", "segredo"],
            new[] { "protocol", "server", "path", "auth", "username", "password" }.Select(key => provisioning[key]?.ToString()));
        var backups = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriviNor", "Backups"));
        var backup = backups.GetFiles("001A3F123456-*.dpapi").Single(file => file.LastWriteTimeUtc >= started);
        // The backup is DPAPI-protected for the current user without extra entropy. Unprotected,
        // it is the provisioning JSON from before the write, so protocol is still tftp.
        var former = JsonNode.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(backup.FullName), null, DataProtectionScope.CurrentUser)))!;
        Assert.Equal("tftp", former["protocol"]?.ToString());
        Assert.False(await phone.Run(tip => tip.Apply(Mac, Credentials, default)));
    }

    [Fact]
    public async Task IsRegisteredReadsAccountOne()
    {
        phone.State(_ => { });
        Assert.True(await phone.Run(tip => tip.IsRegistered(default)));
    }

    [Fact]
    public async Task SynchronizeDownloadedAccountActivatesItAndSetsTheNameOnce()
    {
        phone.State(_ => { });
        Assert.Equal(SipAccountSyncResult.Updated, await phone.Run(tip => tip.SynchronizeDownloadedAccount(Mac, "1001", "Recepção", default)));
        Assert.Equal("Recepção", phone.State()["account"]!["displayName"]?.ToString());
        Assert.Equal(true, phone.State()["account"]!["active"]?.GetValue<bool>());
        Assert.Equal(SipAccountSyncResult.Current, await phone.Run(tip => tip.SynchronizeDownloadedAccount(Mac, "1001", "Recepção", default)));
    }

    [Fact]
    public async Task RestartIfIdleSendsTheRestart()
    {
        phone.State(_ => { });
        await phone.Run(async tip =>
        {
            await tip.RestartIfIdle(Mac, default);
            return true;
        });
        // The page posts restart.cgi after the confirm dialog without awaiting it, so the count
        // can rise after RestartIfIdle returns. The loop waits up to 50 × 100 ms = 5 s, and the !
        // needs phone.json to hold restarts.
        for (var wait = 0; phone.State()["restarts"]!.GetValue<int>() == 0 && wait < 50; wait++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(1, phone.State()["restarts"]!.GetValue<int>());
    }

    [Fact]
    public async Task AWrongAdminPasswordIsRefused()
    {
        phone.State(_ => { });
        // The stub answers 401 to any Authorization header other than Basic with the stored admin
        // user and password.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Run(tip => tip.Identify(default), password: "errada"));
        Assert.StartsWith("Acesso administrativo recusado", failure.Message);
    }

    [Fact]
    public async Task ACertificateThatDoesNotMatchTheFingerprintIsNeverTrusted()
    {
        phone.State(_ => { });
        // 64 hex digits, the length of the SHA-256 fingerprint the server prints, but not its
        // value.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Run(tip => tip.Identify(default), fingerprint: new string('0', 64)));
        Assert.Equal("A tela de administração do telefone não ficou pronta.", failure.Message);
    }

    [Fact]
    public async Task AnotherProductIsRefused()
    {
        phone.State(state => state["branch"] = "g");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Run(tip => tip.Identify(default)));
        Assert.Equal("O aparelho encontrado não é um TIP 125i compatível.", failure.Message);
    }

    [Fact]
    public async Task ApplyLeavesABusyPhoneAlone()
    {
        // The stub reports false as endpointsFree 0; tftp still in place shows that nothing was
        // written.
        phone.State(state => state["endpointsFree"] = false);
        await Assert.ThrowsAsync<PhoneBusyException>(() => phone.Run(tip => tip.Apply(Mac, Credentials, default)));
        Assert.Equal("tftp", phone.State()["provisioning"]!["protocol"]?.ToString());
    }

    [Fact]
    public async Task ReadRefusesAMaskedPassword()
    {
        phone.State(state => state["provisioning"]!["password"] = "****");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Run(tip => tip.Read(default)));
        Assert.StartsWith("O firmware ocultou a senha", failure.Message);
    }

    [Fact]
    public async Task ADisplayNameLongerThanTheFieldIsRefusedBeforeTyping()
    {
        // Recepção 1 is 10 characters against a limit of 8, which the page puts in the field's
        // maxlength. displayName must stay at its empty factory value.
        phone.State(state => state["account"]!["displayNameMaxLength"] = 8);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Run(tip => tip.SynchronizeDownloadedAccount(Mac, "1001", "Recepção 1", default)));
        Assert.StartsWith("O TIP 125i aceita até 8 caracteres", failure.Message);
        Assert.Equal("", phone.State()["account"]!["displayName"]?.ToString());
    }
}
