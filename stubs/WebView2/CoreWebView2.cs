// Stand-in for Microsoft.Web.WebView2's CoreWebView2: one page of headless Chromium in a browser
// context of its own, driven over the DevTools protocol, because the Edge WebView2 runtime exists
// only on Windows. Events are raised on the caller's SynchronizationContext, as WebView2 raises
// them, and Chromium is answered only after the handlers return.
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    private readonly string session;
    private readonly string target;
    private readonly string browserContext;
    private readonly SynchronizationContext? context;
    private readonly ConcurrentDictionary<string, bool> allowedOrigins = new();
    private readonly ConcurrentDictionary<string, string> methods = new();
    private bool filtered;

    private CoreWebView2(CoreWebView2Environment environment, string session, string target, string browserContext, SynchronizationContext? context)
    {
        Environment = environment;
        this.session = session;
        this.target = target;
        this.browserContext = browserContext;
        this.context = context;
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;

    public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs>? BasicAuthenticationRequested;

    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;

    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs>? ScriptDialogOpening;

    public CoreWebView2Environment Environment { get; }

    /// <summary>
    /// Settings are stored here but never read. ScriptDialogOpening is raised for every dialog,
    /// whereas WebView2 raises it only when AreDefaultScriptDialogsEnabled is false; the DevTools,
    /// autofill and password settings have no effect either.
    /// </summary>
    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>The main frame's URL with its fragment.</summary>
    public string Source { get; private set; } = "about:blank";

    /// <summary>
    /// Opens one page in a new in-private browser context, attached as a flat session, with
    /// Chromium's own certificate errors ignored because the stand-in decides on certificates.
    /// </summary>
    internal static async Task<CoreWebView2> Create(CoreWebView2Environment environment, SynchronizationContext? context)
    {
        var browserContext = (await environment.Send("Target.createBrowserContext").ConfigureAwait(false))["browserContextId"]!.ToString();
        var target = (await environment.Send("Target.createTarget", new JsonObject { ["url"] = "about:blank", ["browserContextId"] = browserContext }).ConfigureAwait(false))["targetId"]!.ToString();
        var session = (await environment.Send("Target.attachToTarget", new JsonObject { ["targetId"] = target, ["flatten"] = true }).ConfigureAwait(false))["sessionId"]!.ToString();
        var page = new CoreWebView2(environment, session, target, browserContext, context);
        environment.Pages[session] = page;
        foreach (var domain in new[] { "Page", "Runtime", "Network" })
        {
            await page.Send(domain + ".enable").ConfigureAwait(false);
        }

        await page.Send("Fetch.enable", new JsonObject { ["patterns"] = new JsonArray(new JsonObject { ["urlPattern"] = "*" }), ["handleAuthRequests"] = true }).ConfigureAwait(false);
        await page.Send("Security.setIgnoreCertificateErrors", new JsonObject { ["ignore"] = true }).ConfigureAwait(false);
        return page;
    }

    public void Navigate(string uri) => _ = Send("Page.navigate", new JsonObject { ["url"] = uri });

    public void Reload() => _ = Send("Page.reload");

    /// <summary>
    /// Any call turns WebResourceRequested on for every request, ignoring uri, resourceContext and
    /// requestSourceKinds. WebView2 raises it only for requests that match a filter added this way.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) => filtered = true;

    /// <summary>The script's value as JSON text, or "null" for undefined or a thrown error.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        try
        {
            var result = await Send("Runtime.evaluate", new JsonObject { ["expression"] = javaScript, ["returnByValue"] = true }).ConfigureAwait(false);
            return result["exceptionDetails"] is null && result["result"]?["value"] is { } value ? value.ToJsonString() : "null";
        }
        catch (InvalidOperationException)
        {
            return "null";
        }
    }

    /// <summary>
    /// Disposes the browser context once the requests already on their way have been answered, as
    /// they would be by a browser that outlives its control; the process waits for it at its exit.
    /// </summary>
    internal void Close() => Environment.Closing.Add(Task.Run(async () =>
    {
        for (var wait = 0; !methods.IsEmpty && wait < 50; wait++)
        {
            await Task.Delay(100).ConfigureAwait(false);
        }

        Environment.Pages.TryRemove(session, out _);
        await Environment.Send("Target.disposeBrowserContext", new JsonObject { ["browserContextId"] = browserContext }).ConfigureAwait(false);
    }));

    private Task<JsonObject> Send(string method, JsonObject? parameters = null) => Environment.Send(method, parameters, session);

    /// <summary>Called on the receiving thread for each event of this page's session.</summary>
    internal void OnEvent(string method, JsonObject parameters)
    {
        switch (method)
        {
            case "Page.frameNavigated" when parameters["frame"]!["parentId"] is null:
                Source = parameters["frame"]!["url"] + parameters["frame"]!["urlFragment"]?.ToString();
                break;
            case "Page.navigatedWithinDocument" when parameters["frameId"]!.ToString() == target:
                Source = parameters["url"]!.ToString();
                break;
            case "Network.requestWillBeSent":
                methods[parameters["requestId"]!.ToString()] = parameters["request"]!["method"]!.ToString();
                break;
            case "Network.loadingFailed":
                methods.TryRemove(parameters["requestId"]!.ToString(), out _);
                break;
            case "Network.responseReceived":
                methods.TryRemove(parameters["requestId"]!.ToString(), out var requestMethod);
                // A response whose request start was not recorded reports GET here, whereas
                // WebView2 gives the request's own method.
                var received = new CoreWebView2WebResourceResponseReceivedEventArgs(
                    new CoreWebView2WebResourceRequest(parameters["response"]!["url"]!.ToString(), requestMethod ?? "GET"),
                    new CoreWebView2WebResourceResponseView(parameters["response"]!["status"]!.GetValue<int>()));
                _ = OnUi(() => WebResourceResponseReceived?.Invoke(this, received));
                break;
            case "Fetch.requestPaused":
                _ = RequestPaused(parameters);
                break;
            case "Fetch.authRequired":
                _ = AuthRequired(parameters);
                break;
            case "Page.javascriptDialogOpening":
                _ = DialogOpening(parameters);
                break;
        }
    }

    /// <summary>Runs <paramref name="action"/> on the captured context and completes once it has returned.</summary>
    private Task OnUi(Action action)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void run(object? state)
        {
            try
            {
                action();
            }
            finally
            {
                done.SetResult(true);
            }
        }

        if (context is null)
        {
            run(null);
        }
        else
        {
            context.Post(run, null);
        }

        return done.Task;
    }

    /// <summary>
    /// NavigationStarting for a main-frame document, then the certificate check of an https origin
    /// not yet allowed, then WebResourceRequested once a filter was added; else the request continues.
    /// </summary>
    private async Task RequestPaused(JsonObject parameters)
    {
        var request = new JsonObject { ["requestId"] = parameters["requestId"]!.ToString() };
        var uri = parameters["request"]!["url"]!.ToString();
        if (parameters["resourceType"]?.ToString() == "Document" && parameters["frameId"]?.ToString() == target)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            await OnUi(() => NavigationStarting?.Invoke(this, starting)).ConfigureAwait(false);
            if (starting.Cancel)
            {
                await Fail(request).ConfigureAwait(false);
                return;
            }
        }

        var address = new Uri(uri);
        var origin = address.GetLeftPart(UriPartial.Authority);
        if (address.Scheme == "https" && !allowedOrigins.ContainsKey(origin))
        {
            if (await UntrustedCertificate(address).ConfigureAwait(false) is { } certificate)
            {
                var error = new CoreWebView2ServerCertificateErrorDetectedEventArgs(uri, new CoreWebView2Certificate(certificate));
                await OnUi(() => ServerCertificateErrorDetected?.Invoke(this, error)).ConfigureAwait(false);
                // Default and Cancel both abort the request here, whereas WebView2 answers Default
                // with its own TLS error page on a top-level navigation.
                if (error.Action != CoreWebView2ServerCertificateErrorAction.AlwaysAllow)
                {
                    await Fail(request).ConfigureAwait(false);
                    return;
                }
            }

            // An origin checked once is remembered for this page whatever certificate it later
            // shows, trusted or allowed alike. WebView2 caches an AlwaysAllow for the host
            // together with that certificate.
            allowedOrigins[origin] = true;
        }

        if (filtered)
        {
            var requested = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, parameters["request"]!["method"]!.ToString()));
            await OnUi(() => WebResourceRequested?.Invoke(this, requested)).ConfigureAwait(false);
            if (requested.Response is { } response)
            {
                request["responseCode"] = response.StatusCode;
                request["responsePhrase"] = response.ReasonPhrase;
                request["responseHeaders"] = new JsonArray(response.Headers.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                    .Select(header => header.Split([':'], 2))
                    .Select(header => (JsonNode)new JsonObject { ["name"] = header[0].Trim(), ["value"] = header.ElementAtOrDefault(1)?.Trim() ?? "" })
                    .ToArray());
                if (response.Content is { } content)
                {
                    using var body = new MemoryStream();
                    await content.CopyToAsync(body).ConfigureAwait(false);
                    request["body"] = Convert.ToBase64String(body.ToArray());
                }

                await Send("Fetch.fulfillRequest", request).ConfigureAwait(false);
                return;
            }
        }

        await Send("Fetch.continueRequest", request).ConfigureAwait(false);
    }

    private Task Fail(JsonObject request)
    {
        request["errorReason"] = "Aborted";
        return Send("Fetch.failRequest", request);
    }

    /// <summary>The server's certificate, read over a TLS connection of our own, or null when the system trusts it.</summary>
    private static async Task<X509Certificate2?> UntrustedCertificate(Uri address)
    {
        X509Certificate2? untrusted = null;
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(address.DnsSafeHost, address.Port).ConfigureAwait(false);
            using var tls = new SslStream(client.GetStream(), false, (_, certificate, _, errors) =>
            {
                untrusted = errors == SslPolicyErrors.None || certificate is null ? null : new X509Certificate2(certificate);
                return true;
            });
            await tls.AuthenticateAsClientAsync(address.DnsSafeHost).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or SocketException)
        {
            // An unreachable server fails the request in Chromium itself.
        }

        return untrusted;
    }

    private async Task AuthRequired(JsonObject parameters)
    {
        var authentication = new CoreWebView2BasicAuthenticationRequestedEventArgs(parameters["request"]!["url"]!.ToString());
        await OnUi(() => BasicAuthenticationRequested?.Invoke(this, authentication)).ConfigureAwait(false);
        var answer = authentication.Cancel
            ? new JsonObject { ["response"] = "CancelAuth" }
            : new JsonObject { ["response"] = "ProvideCredentials", ["username"] = authentication.Response.UserName, ["password"] = authentication.Response.Password };
        await Send("Fetch.continueWithAuth", new JsonObject { ["requestId"] = parameters["requestId"]!.ToString(), ["authChallengeResponse"] = answer }).ConfigureAwait(false);
    }

    private async Task DialogOpening(JsonObject parameters)
    {
        var kind = (CoreWebView2ScriptDialogKind)Enum.Parse(typeof(CoreWebView2ScriptDialogKind), parameters["type"]!.ToString(), true);
        var dialog = new CoreWebView2ScriptDialogOpeningEventArgs(kind, parameters["url"]!.ToString(), parameters["message"]!.ToString());
        await OnUi(() => ScriptDialogOpening?.Invoke(this, dialog)).ConfigureAwait(false);
        await Send("Page.handleJavaScriptDialog", new JsonObject { ["accept"] = dialog.Accepted }).ConfigureAwait(false);
    }
}
