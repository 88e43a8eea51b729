/*
 * Tests of Tip125's rules, run against an in-memory phone whose log of calls lets each test check
 * which steps ran and in what order. Each test gets a new class instance, so the fake device, the
 * backup list and the phone start fresh. Tip125's backup hook is swapped for one that only records
 * the MAC. Other tests cover the credential checks in Desired, the key check in Matches, sync,
 * restart and MAC parsing in Network.Mac.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace BriviNor;

/// <summary>The rules that Tip125 holds, through its internal constructor and a test double of the phone.</summary>
public sealed class Tip125Tests
{
    private const string Mac = "00:1A:3F:12:34:56";

    private static readonly JsonObject Credentials = new()
    {
        ["url"] = "https://voice.provider.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/",
        ["username"] = "tip-001a3f123456",
        ["password"] = "segredo",
    };

    private readonly FakeDevice device = new();
    private readonly List<string> backups = [];
    private readonly Tip125 phone;

    public Tip125Tests()
    {
        // The backup hook only appends the MAC it was given, so an empty backups list proves Apply
        // stopped before backing up.
        phone = new Tip125(device) { TestBackup = (mac, _) => backups.Add(mac) };
    }

    [Fact]
    public async Task ApplyReturnsFalseWithoutIdleCheckBackupOrWriteWhenThePhoneAlreadyMatches()
    {
        // Presetting the phone's form to the desired result means Apply reads, sees a match, and
        // returns false after only identify and read, with no idle check, backup or write.
        device.Form = Tip125.Desired(device.Form, Credentials);
        Assert.False(await phone.Apply(Mac, Credentials, default));
        Assert.Equal(["identify", "read"], device.Calls);
        Assert.Empty(backups);
    }

    [Theory]
    [InlineData("00:1A:3F:12:34:57", "tip-001a3f123456")]
    [InlineData(Mac, "tip-001a3f123457")]
    [InlineData(null, "tip-001a3f123456")]
    public async Task ApplyRefusesAMacThatDiffersBetweenCallerPhoneAndUsername(string? expectedMac, string username)
    {
        var credentials = Credentials.DeepClone().AsObject();
        credentials["username"] = username;
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Apply(expectedMac, credentials, default));
        Assert.StartsWith("O MAC confirmado", failure.Message);
        Assert.DoesNotContain("write", device.Calls);
    }

    [Fact]
    public async Task ApplyRefusesABusyPhoneBeforeTheBackup()
    {
        // A busy phone is refused with PhoneBusyException before the backup and before any write.
        device.Idle = false;
        await Assert.ThrowsAsync<PhoneBusyException>(() => phone.Apply(Mac, Credentials, default));
        Assert.Empty(backups);
        Assert.DoesNotContain("write", device.Calls);
    }

    [Fact]
    public async Task ApplyRestoresAndChecksTheFormerFormAfterAFailedWrite()
    {
        var before = device.Form.DeepClone();
        // One queued failure makes the first write throw while the second write, the restore,
        // succeeds. The expected log shows an idle check before each write and a closing read that
        // confirms the restored form.
        device.WriteFailures.Enqueue(new IOException());
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Apply(Mac, Credentials, default));
        Assert.StartsWith("A gravação falhou.", failure.Message);
        Assert.True(JsonNode.DeepEquals(before, device.Form));
        Assert.Equal(["identify", "read", "idle", "write", "idle", "write", "read"], device.Calls);
    }

    [Fact]
    public async Task ApplySaysSoWhenTheRestoreFailsToo()
    {
        // Two queued failures make both the write and the restore throw, which gives a different
        // message.
        device.WriteFailures.Enqueue(new IOException());
        device.WriteFailures.Enqueue(new IOException());
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.Apply(Mac, Credentials, default));
        Assert.StartsWith("A gravação e a restauração não foram confirmadas.", failure.Message);
    }

    [Fact]
    public async Task ApplyLetsATipFormExceptionThroughWithoutARestore()
    {
        // A TipFormException passes through unchanged with only one write logged, so no restore is
        // tried for it.
        device.WriteFailures.Enqueue(new TipFormException("campo"));
        var failure = await Assert.ThrowsAsync<TipFormException>(() => phone.Apply(Mac, Credentials, default));
        Assert.Equal("campo", failure.Message);
        Assert.Single(device.Calls, "write");
    }

    [Theory]
    [InlineData("http://voice.provider.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/", "u", "p", "Endereço")]
    [InlineData("https://other.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/", "u", "p", "Endereço")]
    [InlineData("https://voice.provider.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/?x=1", "u", "p", "Endereço")]
    [InlineData("https://voice.provider.example/api/provisioning/phones/not-a-uuid/", "u", "p", "Endereço")]
    [InlineData("https://voice.provider.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/", "", "p", "O painel")]
    [InlineData("https://voice.provider.example/api/provisioning/phones/0f8fad5b-d9cb-469f-a165-70867728950e/", "u", null, "O painel")]
    public void DesiredRefusesAnUnexpectedAddressAndMissingCredentials(string url, string? username, string? password, string message)
    {
        var credentials = new JsonObject { ["url"] = url, ["username"] = username, ["password"] = password };
        Assert.StartsWith(message, Assert.Throws<InvalidOperationException>(() => Tip125.Desired(new JsonObject(), credentials)).Message);
    }

    [Fact]
    public void MatchesFailsWhenARequiredKeyIsMissing()
    {
        // Matches is true for an identical copy but false once onBoot is gone from both sides, so
        // a missing key fails even when the two forms agree.
        var form = Tip125.Desired(new FakeDevice().Form, Credentials);
        Assert.True(Tip125.Matches(form, form.DeepClone().AsObject()));
        form.Remove("onBoot");
        Assert.False(Tip125.Matches(form, form.DeepClone().AsObject()));
    }

    [Fact]
    public async Task ABlankSipUsernameIsUnmatchedWithoutTouchingThePhone()
    {
        // A username of only a space gives Unmatched without a single call to the phone.
        Assert.Equal(SipAccountSyncResult.Unmatched, await phone.SynchronizeDownloadedAccount(Mac, " ", "Recepção", default));
        Assert.Empty(device.Calls);
    }

    [Fact]
    public async Task RestartIfIdleRefusesAChangedMacAndABusyPhone()
    {
        // A different MAC is refused with InvalidOperationException, and a busy phone with
        // PhoneBusyException; restart is never logged in either case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => phone.RestartIfIdle("00:1A:3F:12:34:57", default));
        device.Idle = false;
        await Assert.ThrowsAsync<PhoneBusyException>(() => phone.RestartIfIdle(Mac, default));
        Assert.DoesNotContain("restart", device.Calls);
    }

    [Theory]
    [InlineData("00:1a:3f:12:34:56", "001A3F123456")]
    [InlineData("00-1A-3F-12-34-56", "001A3F123456")]
    [InlineData("001a3f123456", "001A3F123456")]
    [InlineData("tip-001A3F123456@voice", "001A3F123456")]
    [InlineData(null, null)]
    [InlineData("00:1A:3F:12:34", null)]
    [InlineData("00:1A-3F:12:34:56", null)]
    [InlineData("001A3F1234567", null)]
    [InlineData("00:1G:3F:12:34:56", null)]
    public void NetworkMacAcceptsTheWrittenFormsAndRefusesOthers(string? text, string? mac)
    {
        Assert.Equal(mac, Network.Mac(text));
    }

    /// <summary>A phone in memory that logs each call and fails the queued writes.</summary>
    private sealed class FakeDevice : ITip125Device
    {
        /// <summary>
        /// Records each call's name in order, so tests can compare exact sequences.
        /// </summary>
        public List<string> Calls { get; } = [];

        /// <summary>
        /// Each write takes one queued exception and throws it before Form changes, so a failed
        /// write leaves the phone as it was.
        /// </summary>
        public Queue<Exception> WriteFailures { get; } = new();

        public bool Idle { get; set; } = true;

        /// <summary>
        /// The starting form is disabled with empty fields, so Desired must change it and Apply
        /// always has something to write.
        /// </summary>
        public JsonObject Form { get; set; } = new()
        {
            ["enabled"] = false, ["protocol"] = "tftp", ["server"] = "", ["path"] = "", ["auth"] = "none",
            ["username"] = "", ["password"] = "", ["onBoot"] = false, ["repeat"] = true, ["interval"] = "", ["weekly"] = false,
        };

        /// <summary>
        /// Reports the test MAC in normalized form, matching what Apply expects from callers that
        /// pass Mac.
        /// </summary>
        public Task<Identity> Identify(CancellationToken ct) => Log("identify", new Identity(Network.Mac(Mac)!, "TIP 125i"));

        /// <summary>
        /// Returns a deep copy, so changes Apply makes to what it read cannot reach the stored form
        /// unless it writes them.
        /// </summary>
        public Task<JsonObject> Read(CancellationToken ct) => Log("read", Form.DeepClone().AsObject());

        public Task Write(JsonObject settings, CancellationToken ct)
        {
            Calls.Add("write");
            if (WriteFailures.Count > 0)
            {
                throw WriteFailures.Dequeue();
            }

            // Stores a copy so later changes to the caller's object do not alter the phone.
            Form = settings.DeepClone().AsObject();
            return Task.CompletedTask;
        }

        public Task<bool> IsIdle(CancellationToken ct) => Log("idle", Idle);

        public Task Restart(CancellationToken ct) => Log("restart", true);

        public Task<bool> IsRegistered(CancellationToken ct) => Log("registered", true);

        public Task<SipAccountSyncResult> SynchronizeDownloadedAccount(string sipUsername, string displayName, CancellationToken ct) => Log("sync", SipAccountSyncResult.Current);

        public void Dispose()
        {
        }

        /// <summary>
        /// Logs the call name, then returns the result as an already completed task.
        /// </summary>
        private Task<T> Log<T>(string call, T result)
        {
            Calls.Add(call);
            return Task.FromResult(result);
        }
    }
}
