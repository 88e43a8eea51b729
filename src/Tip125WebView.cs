using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BriviNor;

/// <summary>
/// TIP 125i provisioning controller.
/// <para>
/// Drives the firmware's own web administration page inside a hidden WebView2.
/// The browser only talks to the phone, and it only trusts the certificate whose
/// fingerprint was recorded when the phone was found. Status is read from the
/// phone's status endpoints from inside the page. Settings are changed through
/// the page's own controls and saved with its Salvar button, so the phone
/// receives the same requests a technician's browser would send.
/// </para>
/// </summary>
internal sealed partial class Tip125WebView : ITip125Device, IDisposable
{
    private readonly Uri origin;
    private readonly string fingerprint;
    private readonly string username;
    private readonly string password;

    /// <summary>
    /// WebView2 is a native window. It is owned by a hidden off-screen form that is
    /// disposed together with this object.
    /// </summary>
    private Form? host;

    private WebView2? view;
    /// <summary>
    /// Shared by every instance, so the one user data folder is always opened with the same
    /// environment options.
    /// </summary>
    private static Task<CoreWebView2Environment>? environment;

    /// <summary>
    /// Set by the authentication handler. WaitFor checks it on every attempt, so a refused
    /// credential fails at once instead of after the full wait.
    /// </summary>
    private bool authRejected;

    public Tip125WebView(FoundPhone phone, string username, string password)
    {
        // A SHA-256 fingerprint in hex is 64 characters, so any other length could never match in
        // MatchesCertificate. Without HTTPS, the Basic credentials would travel in clear.
        if (!phone.Https || phone.Fingerprint.Length != 64)
        {
            throw new InvalidOperationException("É necessário HTTPS no telefone para enviar a senha com segurança.");
        }

        // Parsing accepts only a literal IP address, so origin never names a host that name
        // resolution could send elsewhere.
        origin = new Uri($"https://{IPAddress.Parse(phone.Ip)}/");
        fingerprint = phone.Fingerprint;
        this.username = username;
        this.password = password;
    }

    /// <summary>
    /// GetCertHashString gives hex with no separators, and the case-insensitive comparison lets an
    /// upper- or lowercase stored fingerprint match.
    /// </summary>
    private bool MatchesCertificate(X509Certificate2 cert) =>
        cert is not null
        && string.Equals(
            cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256),
            fingerprint,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Positive identification, not absence of negative evidence: a URI only
    /// passes if it is the phone itself - the phone's own scheme, host and port,
    /// with no credentials embedded in the authority. Anything else is blocked.
    /// </summary>
    private bool IsPhone(string address)
    {
        // Matched on scheme, host and port only, so every path on the phone passes.
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
               && uri.Scheme == origin.Scheme
               && uri.Host == origin.Host
               && uri.Port == origin.Port
               && uri.UserInfo.Length == 0;
    }

    private async Task<CoreWebView2> Browser(CancellationToken ct)
    {
        // After the first call the ready core is returned, so the handlers below are attached only
        // once per instance.
        if (view?.CoreWebView2 is { } ready)
        {
            return ready;
        }

        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriviNor", "WebView2");
        try
        {
            environment ??= CoreWebView2Environment.CreateAsync(
                userDataFolder: profile,
                options: new CoreWebView2EnvironmentOptions(additionalBrowserArguments: "--no-proxy-server"));
            var shared = await environment.WaitAsync(ct);

            // A fresh in-private profile per phone keeps no cookies or cache between sessions.
            var options = shared.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "tip-" + Guid.NewGuid().ToString("N");
            options.IsInPrivateModeEnabled = true;

            view = new WebView2 { Dock = DockStyle.Fill };
            host = new BrowserHost();
            host.Controls.Add(view);
            // Showing the off-screen host gives the control a window handle, which
            // EnsureCoreWebView2Async needs.
            host.Show();
            await view.EnsureCoreWebView2Async(shared, options).WaitAsync(ct);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            throw new InvalidOperationException(
                "Instale o Microsoft Edge WebView2 Runtime para acessar o formulário do telefone.");
        }
        catch
        {
            // A start that is cancelled or fails releases its host and control, so a later call
            // starts afresh instead of leaving them shown or reusing a core without the handlers below.
            host?.Dispose();
            view = null;
            throw;
        }

        var core = view.CoreWebView2;

        // No sensitive-form autosave or ambient browser persistence.
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = false;

        // Top-level navigation away from the phone is cancelled, and pop-up windows are swallowed
        // without opening.
        core.NavigationStarting += (_, args) => args.Cancel = !IsPhone(args.Uri);
        core.NewWindowRequested += (_, args) => args.Handled = true;

        // Block every request that does not go to the phone.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, args) =>
        {
            if (!IsPhone(args.Request.Uri))
            {
                args.Response = core.Environment.CreateWebResourceResponse(
                    null, (int)HttpStatusCode.Forbidden, "Forbidden", string.Empty);
            }
        };
        // Credentials are offered for the first challenge only. A second challenge follows a
        // refused credential, so it is cancelled and flagged rather than resent in a loop.
        var authenticationOffered = false;
        core.BasicAuthenticationRequested += (_, args) =>
        {
            if (!IsPhone(args.Uri) || authenticationOffered)
            {
                args.Cancel = true;
                authRejected = true;
                return;
            }

            authenticationOffered = true;
            args.Response.UserName = username;
            args.Response.Password = password;
        };
        core.ServerCertificateErrorDetected += (_, args) =>
        {
            // Cancel is the default, so any path that returns early rejects the certificate.
            // AlwaysAllow lets later requests to the phone in this session skip the check.
            args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            if (!IsPhone(args.RequestUri))
            {
                return;
            }

            // The PEM round trip yields an X509Certificate2 whose SHA-256 hash can be compared
            // with the recorded fingerprint.
            using var certificate = X509Certificate2.CreateFromPem(args.ServerCertificate.ToPemEncoding());
            if (MatchesCertificate(certificate))
            {
                args.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            }
        };
        core.PermissionRequested += (_, args) =>
        {
            args.State = CoreWebView2PermissionState.Deny;
            args.SavesInProfile = false;
        };

        return core;
    }

    /// <summary>Executes <paramref name="script"/> on the phone, or returns null while the page is not the phone's.</summary>
    private async Task<JsonNode?> Script(string script, CancellationToken ct)
    {
        var core = await Browser(ct);
        // When a navigation was blocked or has not reached the phone, null is returned, which
        // WaitFor treats as "not ready yet".
        if (!IsPhone(core.Source ?? ""))
        {
            return null;
        }

        // ExecuteScriptAsync returns the result as JSON text. A script yielding null or undefined
        // parses to a null node.
        return JsonNode.Parse(await core.ExecuteScriptAsync(script).WaitAsync(ct));
    }

    /// <summary>
    /// Polls until the script returns a value. The page is an Angular SPA: its
    /// controls and the values behind them appear some time after the document
    /// itself, so reading too early finds an empty or half-loaded page.
    /// After 32 attempts, 225 ms apart, without a value,
    /// <paramref name="onTimeout"/> surfaces as an exception with a fixed,
    /// caller-supplied message. A rejected credential stops the wait at once.
    /// </summary>
    private async Task<JsonNode> WaitFor(string script, string onTimeout, CancellationToken ct)
    {
        // 32 attempts with 225 ms between them come to about 7.2 s of waiting, plus the time the
        // scripts take.
        for (var attempt = 0; attempt < 32; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (authRejected)
            {
                throw new InvalidOperationException("Acesso administrativo recusado no telefone. Confira a credencial.");
            }

            var value = await Script(script, ct);
            if (value is not null)
            {
                return value;
            }

            await Task.Delay(225, ct);
        }

        throw new InvalidOperationException(onTimeout);
    }

    public void Dispose()
    {
        host?.Dispose();
    }

    /// <summary>Invisible, off-screen owner of the browser control.</summary>
    private sealed class BrowserHost : Form
    {
        /// <summary>
        /// Off-screen at -20000 with zero opacity and no taskbar entry, so the browser never shows
        /// and never takes focus from the technician's window.
        /// </summary>
        public BrowserHost()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-20000, -20000);
            Size = new Size(1024, 768);
            Opacity = 0;
        }

        protected override bool ShowWithoutActivation => true;
    }
}
