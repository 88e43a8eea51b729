/*
 * Declares the cancellable async operations a device implementation provides: identifying, reading
 * and writing JSON settings, idle and registration checks, restart and SIP account
 * synchronization, with disposal required.
 */
using System.Text.Json.Nodes;

namespace BriviNor;

interface ITip125Device : IDisposable {
	Task<Identity> Identify(CancellationToken ct);
	Task<JsonObject> Read(CancellationToken ct);
	Task Write(JsonObject settings, CancellationToken ct);
	Task<bool> IsIdle(CancellationToken ct);
	Task Restart(CancellationToken ct);
	Task<bool> IsRegistered(CancellationToken ct);
	Task<SipAccountSyncResult> SynchronizeDownloadedAccount(string sipUsername, string displayName, CancellationToken ct);
}

/// <summary>
/// Result type of SynchronizeDownloadedAccount; Unmatched is the default value zero.
/// </summary>
public enum SipAccountSyncResult {
	Unmatched,
	Current,
	Updated,
}
