/*
 * Implements the device operations on top of navigation, page scripts and status fetches. These
 * are reading and writing the auto-provisioning form, checking idle and SIP registration state,
 * restarting the phone, and synchronizing account 1's display name. Each write first opens and
 * reads the page, changes controls through the page's own events, reads them back to confirm,
 * checks that the phone is idle, and only then clicks the page's save or restart button. Handlers
 * that watch the browser core for the resulting request, response or confirm dialog are attached
 * just before that click and detached in finally blocks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace BriviNor;

internal sealed partial class Tip125WebView
{
    /// <summary>
    /// Ready once the account 1 pane shows its active checkbox and a selected transport.
    /// </summary>
    private const string AccountReady =
        "(() => location.hash === \"#/account/1\" && document.getElementById(\"account_active\") &&\n"
        + "  document.getElementById(\"transport\")?.selectedOptions[0]?.textContent.trim() ? true : null)()";

    /// <summary>
    /// Goes through the status page before the update page. The update view counts as ready once
    /// the Autoprovisionamento tab element exists.
    /// </summary>
    private async Task OpenProvisioning(CancellationToken ct)
    {
        await Navigate("status", StatusReady, ct);
        await Navigate("update", "(() => location.hash === \"#/update\" && document.getElementById(\"li_Autoprovisionamento\") ? true : null)()", ct);
        // Clicks the tab's link, or the tab itself when it has no link. The script returns true
        // either way, so whether the pane actually opened is judged by read() polling in Read.
        await Script("(() => {\n  const tab = document.getElementById(\"li_Autoprovisionamento\");\n  (tab?.querySelector(\"a\") || tab)?.click();\n  return true;\n})()", ct);
    }

    public async Task<JsonObject> Read(CancellationToken ct)
    {
        await OpenProvisioning(ct);
        // The wait succeeds only when read() returns an object, meaning the page is on the update
        // view and every required control is present with protocol and auth selected.
        var value = (await WaitFor(FormScript("return read();"), "O firmware não exibiu todos os controles de autoprovisionamento.", ct)).AsObject();
        var shownPassword = value["password"]?.GetValue<string>() ?? string.Empty;
        // A value of four or more characters made only of '*' or '•', such as "********", is
        // treated as a masked password. A shorter value such as "***" is returned as it is.
        if (shownPassword.Length >= 4 && shownPassword.All(character => character is '*' or '•'))
        {
            throw new InvalidOperationException("O firmware ocultou a senha de provisionamento atual. A configuração anterior não pôde ser conferida.");
        }
        return value;
    }

    /// <summary>
    /// The settings must have exactly the keys that read() produces, with read()'s value types:
    /// booleans for checkboxes, normalized names such as "https" and "username" for selects, and
    /// strings for text fields. The final check in the page compares key counts and uses strict
    /// equality.
    /// </summary>
    public async Task Write(JsonObject settings, CancellationToken ct)
    {
        try
        {
            // Reading first opens the pane and fails early if the current password is masked. The
            // returned values themselves are not used.
            await Read(ct);

            // Enabling provisioning, HTTPS and user authentication unlocks the server fields.
            if (await Script(FormScript("return checkbox(elements.enabled, true) &&\n  select(elements.protocol, \"https\") && select(elements.auth, \"username\");"), ct) is not JsonValue { } selectedHttps
                || !selectedHttps.GetValue<bool>())
            {
                // Reached when a needed option is missing, a control is disabled, or the page is
                // not the phone's, because Script then returns null.
                throw new TipFormException("O formulário não habilitou HTTPS e autenticação por usuário.");
            }

            // Enabling HTTPS with user authentication may unlock the text fields only after the
            // page reacts, so this polls until all four are enabled before writing them.
            await WaitFor(FormScript("return !elements.server.disabled && !elements.path.disabled &&\n  !elements.username.disabled && !elements.password.disabled ? true : null;"), "O firmware manteve os campos de provisionamento desabilitados.", ct);
            // Text fields are written directly, then input and change events are dispatched so the
            // page's own bindings see the new values. The repeat and weekly checkboxes are touched
            // only when the settings contain them. onBoot, protocol, auth and enabled follow in
            // that order, and the script then re-reads the whole form. An extra key in the
            // settings, or one that read() lacks, changes the key count and makes the script
            // return false.
            var modify = FormScript("const desired = " + settings.ToJsonString() + ";" +
                                    "for (const key of [\"server\", \"path\", \"username\", \"password\"]) {\n"
                                    + "  if (elements[key].value === desired[key]) continue;\n"
                                    + "  elements[key].value = desired[key];\n"
                                    + "  events(elements[key]);\n"
                                    + "}\n"
                                    + "for (const key of [\"repeat\", \"weekly\"]) {\n"
                                    + "  if (Object.hasOwn(desired, key) && (!schedule[key] || !checkbox(schedule[key], desired[key]))) return false;\n"
                                    + "}\n"
                                    + "if (!checkbox(elements.onBoot, desired.onBoot) ||\n"
                                    + "    !select(elements.protocol, desired.protocol) ||\n"
                                    + "    !select(elements.auth, desired.auth) ||\n"
                                    + "    !checkbox(elements.enabled, desired.enabled)) return false;\n"
                                    + "const actual = read();\n"
                                    + "return actual !== null && Object.keys(actual).length === Object.keys(desired).length &&\n"
                                    + "    Object.keys(desired).every(key => actual[key] === desired[key]);");
            // This catches both a control that refused a change and a read-back that does not
            // equal the requested settings.
            if (await Script(modify, ct) is not JsonValue { } changed
                || !changed.GetValue<bool>())
            {
                throw new TipFormException("A releitura dos campos do formulário não confirmou os valores antes de salvar.");
            }

            // Only an idle phone is saved.
            if (!await IsIdle(ct))
            {
                // The idle check comes after the form is filled but before Salvar is clicked, so a
                // busy phone leaves its saved configuration unchanged.
                throw new TipFormException("Telefone em uso · a configuração pode ser repetida quando estiver livre.");
            }
        }
        catch (TipFormException)
        {
            // A TipFormException is rethrown unchanged so it is not wrapped a second time below.
            throw;
        }
        catch (InvalidOperationException failure)
        {
            // Any other failure before the save click, such as a wait timeout or a refused status
            // request, is reported as a TipFormException with the same message.
            throw new TipFormException(failure.Message);
        }

        // From here on, failures are not converted: a missing button gives TipFormException, a
        // rejected save gives IOException, and a missing response gives TimeoutException from
        // WaitAsync.
        var core = await Browser(ct);
        // RunContinuationsAsynchronously keeps the awaiting code below from running inside the
        // WebView2 event callback.
        var response = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any response from the phone for /setSelfProvision.cgi completes the wait. TrySetResult
        // keeps only the first status code.
        void recordResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
        {
            try
            {
                if (IsPhone(args.Request.Uri)
                    && new Uri(args.Request.Uri).AbsolutePath == "/setSelfProvision.cgi")
                {
                    response.TrySetResult(args.Response.StatusCode);
                }
            }
            catch (UriFormatException)
            {
                // The phone owns the requested URI string. Any non-conforming value
                // is not the provisioning command and simply does not complete this
                // response wait.
            }
        }

        // The handler is attached before the click so the response cannot arrive unobserved.
        core.WebResourceResponseReceived += recordResponse;
        try
        {
            if (await Script("(() => {\n"
                             + "  const save = document.getElementById(\"saveButton\");\n"
                             + "  if (!save || save.disabled) return false;\n"
                             + "  save.click();\n"
                             + "  return true;\n"
                             + "})()", ct) is not JsonValue { } saved || !saved.GetValue<bool>())
            {
                throw new TipFormException("O botão Salvar do telefone não estava disponível.");
            }

            // Waits at most 12 seconds. For example, a 200 returns normally after the pause below,
            // while a 500 throws IOException.
            var status = await response.Task.WaitAsync(TimeSpan.FromSeconds(12), ct);
            if (status is < 200 or >= 300)
            {
                throw new IOException("O telefone recusou o salvamento.");
            }
            await Task.Delay(900, ct);
        }
        finally
        {
            // Detached in every case, so later responses do not reach a finished operation.
            core.WebResourceResponseReceived -= recordResponse;
        }
    }

    // ---------------------------------------------------------------- queries

    public async Task<bool> IsIdle(CancellationToken ct)
    {
        // ToString turns a number 1, a boolean true, or the strings "1" and "true" into the
        // accepted forms. A missing field or any other value counts as busy.
        var status = await VendorStatus("/endpoint_status.cgi", ct);
        var value = status["endpointsFree"]?.ToString();
        return value is "1" || value == "true";
    }

    // -------------------------------------------------------------- restarting

    public async Task Restart(CancellationToken ct)
    {
        // Ready once the restart view shows an enabled button whose ng-click attribute, with
        // whitespace removed, is resetSystem(). A non-empty getClientRects() list means the button
        // is rendered.
        await Navigate("restart", "(() => {const action = [...document.querySelectorAll(\"button, input[type=button], input[type=submit]\")]\n" +
                                  "    .find(el => el.getAttribute(\"ng-click\")?.replace(/\\s/g,\"\") === \"resetSystem()\" &&\n" +
                                  "        !el.disabled && el.getClientRects().length);return location.hash === \"#/restart\" && action ? true : null;})()", ct);

        // Reboot is destructive, so confirm the phone is idle first.
        if (!await IsIdle(ct))
        {
            // A busy phone stops the restart here, before any handler is attached or any button is
            // clicked.
            throw new PhoneBusyException();
        }

        var core = await Browser(ct);
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The flag links the two handlers. Only the first matching confirm dialog is accepted, and
        // a restart request counts only after that acceptance. Because Browser turns off default
        // script dialogs, any other dialog stays unaccepted.
        var confirmed = false;
        void acceptConfirmation(object? sender, CoreWebView2ScriptDialogOpeningEventArgs args)
        {
            // Accepts only a confirm dialog from a phone URI whose message contains "reiniciar" or
            // "restart", ignoring case.
            if (confirmed
                || args.Kind != CoreWebView2ScriptDialogKind.Confirm
                || !IsPhone(args.Uri)
                || (!args.Message.Contains("reiniciar", StringComparison.OrdinalIgnoreCase)
                    && !args.Message.Contains("restart", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            confirmed = true;
            args.Accept();
        }

        // This handler sees every request, because Browser registered a filter for all URIs.
        void finish(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // Completes only for a POST to RestartPath on the phone that comes after the
            // confirmation.
            if (confirmed
                && IsPhone(args.Request.Uri)
                && args.Request.Method == "POST"
                && new Uri(args.Request.Uri).AbsolutePath == RestartPath)
            {
                sent.TrySetResult();
            }
        }

        core.ScriptDialogOpening += acceptConfirmation;
        core.WebResourceRequested += finish;
        try
        {
            if (await Script("(() => {const action = [...document.querySelectorAll(\"button, input[type=button], input[type=submit]\")]\n" +
                             "    .find(el => el.getAttribute(\"ng-click\")?.replace(/\\s/g,\"\") === \"resetSystem()\" &&\n" +
                             "        !el.disabled && el.getClientRects().length);if (!action) return false; action.click(); return true;})()", ct) is not JsonValue { } restarted
                || !restarted.GetValue<bool>()
                )
            {
                throw new InvalidOperationException("O botão de reinício do firmware não estava disponível.");
            }

            // Waits at most 8 seconds for the restart request. A timeout is converted below, and
            // cancellation propagates unchanged.
            await sent.Task.WaitAsync(TimeSpan.FromSeconds(8), ct);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("O firmware não confirmou o envio do comando de reinício.");
        }
        finally
        {
            core.ScriptDialogOpening -= acceptConfirmation;
            // Both handlers are detached even when the click or the wait fails.
            core.WebResourceRequested -= finish;
        }
    }

    public async Task<bool> IsRegistered(CancellationToken ct)
    {
        await Navigate("status", StatusReady, ct);
        var status = await VendorStatus("/status.cgi", ct);
        // account.user1 counts as registered when it reads "1" or "200", whether sent as a number
        // or a string. A missing value gives false.
        var registration = status["account"]?["user1"]?.ToString();
        return registration is "1" or "200";
    }

    /// <summary>
    /// Goes through the status page before opening the account 1 pane.
    /// </summary>
    private async Task OpenAccount(CancellationToken ct)
    {
        await Navigate("status", StatusReady, ct);
        await Navigate("account/1", AccountReady, ct);
    }

    /// <summary>
    /// The action text runs after correctAccount is computed and can use active, displayName,
    /// registrationName and correctAccount.
    /// </summary>
    private static string AccountScript(string sipUsername, string action)
    {
        // The account matches only when registration is on, the registration name
        // and the auth user both equal the SIP username, and the SIP server is ours.
        var expected = JsonSerializer.Serialize(sipUsername);

        // sipUsername is embedded as a JSON string literal, so quotes and backslashes in it cannot
        // break the script.
        return "(() => {const expected = " + expected + ";const active = document.getElementById(\"account_active\");\n"
               + "// On the TIP 125i, \"Nome de Identificação\" is caller_id; caller_name is the SIP registration name.\n"
               + "const displayName = document.getElementById(\"line_caller_id\");\n"
               + "const registrationName = document.getElementById(\"line_caller_name\");\n"
                + "const correctAccount = location.hash === \"#/account/1\" && active && displayName && registrationName &&\n"
                + "  document.getElementById(\"send_register\")?.checked &&\n"
               + "  registrationName.value.trim().toLowerCase() === expected.toLowerCase() &&\n"
                + "  document.getElementById(\"line_auth_user\")?.value.trim().toLowerCase() === expected.toLowerCase() &&\n"
                + "  document.getElementById(\"sip_server\")?.value.trim().toLowerCase() === \"voice.sip-provider.example\";"
               + action + "})()";
    }

    /// <summary>
    /// Returns null when the account does not match or the page is not the phone's. maxLength is
    /// capped at 50 and falls back to 50 when the field has no positive limit: 32 stays 32, 80
    /// becomes 50, and -1 becomes 50.
    /// </summary>
    private Task<JsonNode?> ReadAccount(string sipUsername, CancellationToken ct) => Script(
        AccountScript(sipUsername, "return correctAccount ? { enabled: active.checked, name: displayName.value,\n"
                                   + "  maxLength: displayName.maxLength > 0 ? Math.min(50, displayName.maxLength) : 50 } : null;"), ct);

    public async Task<SipAccountSyncResult> SynchronizeDownloadedAccount(string sipUsername, string displayName, CancellationToken ct)
    {
        await OpenAccount(ct);
        // A script result of JSON null parses to a null node, so a non-matching account ends here
        // without changes.
        if (await ReadAccount(sipUsername, ct) is not { } current)
        {
            // Account 1 is not this SIP account.
            return SipAccountSyncResult.Unmatched;
        }

        var currentName = current["name"]!.GetValue<string>();
        // An account that is already enabled with the requested name needs no save.
        if (current["enabled"]?.GetValue<bool>() == true && currentName == displayName)
        {
            return SipAccountSyncResult.Current;
        }

        // Only a changed name is checked against the firmware's limits.
        if (displayName != currentName)
        {
            var maxLength = current["maxLength"]!.GetValue<int>();
            // With maxLength 32, a 33-character name or one containing '|' or a tab is rejected
            // before anything is changed.
            if (displayName.Length > maxLength || displayName.Any(character => character == '|' || char.IsControl(character)))
            {
                throw new InvalidOperationException($"O TIP 125i aceita até {maxLength} caracteres no nome, sem barra vertical ou caracteres de controle.");
            }
        }

        // The phone is checked for being idle before the form is touched.
        if (!await IsIdle(ct))
        {
            throw new PhoneBusyException();
        }

        // Activate the account and set the name in the page's own form, then click Salvar.
        var desiredName = JsonSerializer.Serialize(displayName);
        // The script checks the account again, activates it by clicking when it is unchecked and
        // enabled, writes the name with input and change events, and clicks Salvar only if the
        // checkbox and name both took effect.
        if (await Script(AccountScript(sipUsername,
                "const desiredName = " + desiredName + ";const save = document.getElementById(\"saveButton\");\n" +
                "if (!correctAccount || (!active.checked && active.disabled) || !save || save.disabled) return false;\n" +
                "if (!active.checked) active.click();\n" +
                "if (!active.checked) return false;\n" +
                "if (displayName.value !== desiredName) {\n" +
                "  if (displayName.disabled || displayName.readOnly) return false;\n" +
                "  displayName.value = desiredName;\n" +
                "  displayName.dispatchEvent(new Event(\"input\", {bubbles: true}));\n" +
                "  displayName.dispatchEvent(new Event(\"change\", {bubbles: true}));\n" +
                "}\n" +
                "if (displayName.value !== desiredName || save.disabled) return false;\n" +
                "save.click();\n" +
                "return true;"), ct) is not JsonValue { } submitted || !submitted.GetValue<bool>())
        {
            throw new InvalidOperationException("O formulário do telefone não aceitou a atualização da conta SIP.");
        }

        // Up to three re-reads, one second apart, each reopening the account page. The first read
        // that shows the account enabled with the requested name returns Updated.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await Task.Delay(1000, ct);
            await OpenAccount(ct);
            // Confirm independently of the firmware's visible save confirmation.
            if (await ReadAccount(sipUsername, ct) is { } saved
                && saved["enabled"]?.GetValue<bool>() == true
                && saved["name"]?.GetValue<string>() == displayName)
            {
                return SipAccountSyncResult.Updated;
            }
        }

        throw new InvalidOperationException("O telefone não confirmou o nome e a conta SIP após salvar.");
    }
}
