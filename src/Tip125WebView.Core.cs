/*
 * Drives the phone's admin single-page app: it opens pages, reads the firmware's JSON status
 * endpoints from inside the loaded page, and checks which device is connected. Navigate builds a
 * hash URL on the phone's origin. It loads that URL only when the browser is not already there,
 * then polls a readiness script through WaitFor and retries once with a reload. VendorStatus
 * starts a fetch in the page that parks its outcome on a uniquely named window property, then
 * polls that property, removes it and maps the HTTP status to exceptions. Identify uses both: it
 * navigates to the status page, checks product and branch, then reads the WAN MAC from the DOM.
 */
using System.Text.Json.Nodes;

namespace BriviNor;

internal sealed partial class Tip125WebView
{
    /// <summary>Ready once the status page shows the WAN MAC.</summary>
    private const string StatusReady =
        "(() => location.hash === \"#/status\" && document.getElementById(\"wan_mac_address\")?.textContent.trim()\n" +
        "  ? true : null)()";

    /// <summary>
    /// Opens a page of the admin interface and waits for <paramref name="ready"/>.
    /// A page that does not become ready is reloaded once before giving up.
    /// </summary>
    private async Task Navigate(string anchor, string ready, CancellationToken ct)
    {
        // This message also marks the retry case. The catch below fires only when WaitFor times
        // out with exactly this text, so a rejected credential or a cancellation passes straight
        // through without a retry.
        const string notReady = "A tela de administração do telefone não ficou pronta.";
        var core = await Browser(ct);
        // For anchor "status" this gives the origin followed by "_index.html#/status". The hash
        // selects the view inside the single-page app.
        var url = new Uri(origin, "_index.html#/" + anchor).AbsoluteUri;
        // When the browser already shows this URL, nothing is loaded again. The readiness script
        // alone decides whether the page can be used.
        if (!string.Equals(core.Source, url, StringComparison.Ordinal))
        {
            core.Navigate(url);
        }

        try
        {
            await WaitFor(ready, notReady, ct);
        }
        catch (InvalidOperationException failure) when (failure.Message == notReady)
        {
            // If the browser is still on the URL, the page is reloaded in place. If it is on
            // another address, it is sent back to the URL.
            if (string.Equals(core.Source, url, StringComparison.Ordinal))
            {
                core.Reload();
            }
            else
            {
                core.Navigate(url);
            }

            // This second wait is final. Another timeout propagates the not-ready exception to the
            // caller.
            await WaitFor(ready, notReady, ct);
        }
    }

    /// <summary>
    /// Fetches one of the firmware's JSON status endpoints from inside the signed-in
    /// page and returns its content, or an empty object when it has none.
    /// </summary>
    private async Task<JsonNode> VendorStatus(string path, CancellationToken ct)
    {
        // The "N" format gives 32 hex digits, so the name is a valid JavaScript identifier. A new
        // suffix per call keeps a leftover result from an earlier call from being read as this
        // one.
        var property = "pelrobexPhoneResult" + Guid.NewGuid().ToString("N");
        // Building the arguments as a JsonObject and embedding them with ToJsonString turns path
        // and property into escaped JavaScript literals.
        var request = new JsonObject { ["result"] = property, ["path"] = path };
        // The script only starts the fetch and returns true at once, and the result arrives later
        // on window. Script yields null when the page is not the phone's, and that also fails the
        // != true test.
        if ((await Script("(() => { const args = " + request.ToJsonString() + ";fetch(args.path, { cache: \"no-store\", credentials: \"same-origin\", redirect: \"error\" })\n"
                          + "  .then(async result => {\n"
                          + "    const content = result.ok ? await result.json() : null;\n"
                          + "    window[args.result] = { status: result.status, content };\n"
                          + "  })\n"
                          + "  .catch(() => { window[args.result] = { status: 0 }; });\n"
                          + "return true;\n"
                          + "})()", ct))?.GetValue<bool>() != true)
        {
            throw new InvalidOperationException("A sessão do telefone não ficou disponível.");
        }

        // The "?? null" turns a not-yet-set property into null, so WaitFor keeps polling until the
        // fetch has settled.
        var response = await WaitFor("window." + property + " ?? null", "O telefone não confirmou a operação.", ct);
        // Removes the result so finished calls leave nothing behind on window.
        await Script("delete window." + property, ct);

        // Status 0 comes from the catch branch: a network failure, a redirect refused by redirect
        // "error", or a body that result.json() could not parse.
        var status = response["status"]?.GetValue<int>() ?? 0;
        if (status is 401 or 403)
        {
            throw new InvalidOperationException("Acesso administrativo recusado pelo telefone. Confira a credencial.");
        }

        if (status == 0)
        {
            throw new InvalidOperationException("A conexão com o telefone não confirmou a operação por HTTPS.");
        }

        if (status is < 200 or >= 300)
        {
            throw new InvalidOperationException($"O telefone respondeu {status} à operação solicitada.");
        }

        // A JSON null body, or a missing content field, yields an empty object, so callers can
        // index it without null checks.
        return response["content"] ?? new JsonObject();
    }

    /// <summary>WAN MAC and product identity.</summary>
    public async Task<Identity> Identify(CancellationToken ct)
    {
        // Loading the status page first lets the fetch below run same-origin from an authenticated
        // page.
        await Navigate("status", StatusReady, ct);
        var status = await VendorStatus("/status.cgi", ct);
        var product = status["product"]?.ToString().ToLowerInvariant();
        var branch = status["branch"]?.ToString().ToLowerInvariant();
        // Both values are compared lowercased, and a missing or empty branch is accepted. For
        // example, product "TIP125" with branch "I" passes, while branch "g" or product "tip120"
        // throws.
        if (product != "tip125" || (!string.IsNullOrEmpty(branch) && branch != "i"))
        {
            throw new InvalidOperationException("O aparelho encontrado não é um TIP 125i compatível.");
        }

        // The "|| null" makes empty text count as not yet shown, so WaitFor keeps polling until
        // the MAC is rendered.
        var mac = await WaitFor("(() => document.getElementById(\"wan_mac_address\")?.textContent.trim() || null)()", "O telefone não exibiu o MAC WAN.", ct);
        return new Identity(Network.Mac(mac.GetValue<string>()), "TIP 125i");
    }
}
