// Stand-in for Microsoft.Web.WebView2's environment: the real one starts the Edge WebView2 runtime,
// which exists only on Windows; this one starts Debian's headless Chromium and speaks the DevTools
// protocol to it over one WebSocket.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> pending = new();
    private int lastId;

    /// <summary>The attached pages by DevTools session id, which receive that session's events.</summary>
    internal ConcurrentDictionary<string, CoreWebView2> Pages { get; } = new();

    /// <summary>The pages being closed, which the process waits for before it ends Chromium.</summary>
    internal ConcurrentBag<Task> Closing { get; } = new();

    /// <summary>
    /// Starts one Chromium on <paramref name="userDataFolder"/>, reads the DevTools port that it
    /// writes there and connects. Chromium is ended when this process exits.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var executable = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium");
        if (!File.Exists(executable))
        {
            throw new WebView2RuntimeNotFoundException("Chromium não encontrado em " + executable + ".");
        }

        userDataFolder ??= Path.Combine(Path.GetTempPath(), "WebView2");
        Directory.CreateDirectory(userDataFolder);
        var portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
        File.Delete(portFile);
        var start = new ProcessStartInfo(executable, "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking "
            + $"--disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir={userDataFolder}\" {options?.AdditionalBrowserArguments}")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        var chromium = Process.Start(start)!;
        chromium.BeginErrorReadLine();
        var environment = new CoreWebView2Environment();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Task.WaitAll(environment.Closing.ToArray(), TimeSpan.FromSeconds(10));
            if (!chromium.HasExited)
            {
                chromium.Kill();
            }
        };

        // Chromium writes the port and the browser's WebSocket path once it listens.
        for (var attempt = 0; !File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2; attempt++)
        {
            if (chromium.HasExited || attempt == 300)
            {
                throw new WebView2RuntimeNotFoundException("Chromium não abriu a porta de depuração.");
            }

            await Task.Delay(100).ConfigureAwait(false);
        }

        var port = File.ReadAllLines(portFile);
        await environment.socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port[0]}{port[1]}"), CancellationToken.None).ConfigureAwait(false);
        _ = Task.Run(environment.Receive);
        return environment;
    }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);

    /// <summary>Sends one DevTools command, to the browser or to a page's session, and returns its result.</summary>
    internal async Task<JsonObject> Send(string method, JsonObject? parameters = null, string? session = null)
    {
        var id = Interlocked.Increment(ref lastId);
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        if (session is not null)
        {
            message["sessionId"] = session;
        }

        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await sending.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            sending.Release();
        }

        return await reply.Task.ConfigureAwait(false);
    }

    /// <summary>Completes the replies and hands each event to the page of its session.</summary>
    private async Task Receive()
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage)
            {
                continue;
            }

            var json = JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray()))!.AsObject();
            message.SetLength(0);
            if (json["id"] is { } id && pending.TryRemove(id.GetValue<int>(), out var reply))
            {
                if (json["error"] is { } error)
                {
                    reply.SetException(new InvalidOperationException(error["message"]?.ToString()));
                }
                else
                {
                    reply.SetResult(json["result"]!.AsObject());
                }
            }
            else if (json["sessionId"]?.ToString() is { } session && Pages.TryGetValue(session, out var page))
            {
                page.OnEvent(json["method"]!.ToString(), json["params"]!.AsObject());
            }
        }
    }
}
