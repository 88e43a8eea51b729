// Stand-in for the web administration of a TIP 125i IP phone, driven by src/Tip125WebView*.cs in tests.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var file = args[0];
var address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");
var gate = new object();
var indented = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=TIP125", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(address);
request.CertificateExtensions.Add(names.Build());
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

JsonObject Load()
{
    lock (gate)
    {
        return JsonNode.Parse(File.ReadAllText(file))!.AsObject();
    }
}

IResult Json(JsonNode? node) => Results.Text(node?.ToJsonString() ?? "{}", "application/json");

IResult Save(Func<JsonObject, JsonNode> change)
{
    lock (gate)
    {
        var state = Load();
        var answer = change(state);
        File.WriteAllText(file + ".tmp", state.ToJsonString(indented));
        File.Move(file + ".tmp", file, true);
        return Json(answer);
    }
}

JsonNode Merge(JsonObject state, string section, JsonObject body)
{
    var target = (state[section] ??= new JsonObject()).AsObject();
    foreach (var (name, value) in body)
    {
        target[name] = value?.DeepClone();
    }
    return target;
}

app.Use(async (context, next) =>
{
    var admin = Load()["admin"];
    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{admin?["user"]}:{admin?["password"]}"));
    if (context.Request.Headers.Authorization.ToString() != expected)
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"TIP125\"";
        return;
    }
    await next();
});

app.MapGet("/_index.html", () => Results.Text(Page, "text/html; charset=utf-8"));
app.MapGet("/status.cgi", () =>
{
    var state = Load();
    return Json(new JsonObject
    {
        ["product"] = state["product"]?.DeepClone(),
        ["branch"] = state["branch"]?.DeepClone(),
        ["wanMac"] = state["wanMac"]?.DeepClone(),
        ["account"] = new JsonObject { ["user1"] = state["registration"]?.DeepClone() }
    });
});
app.MapGet("/endpoint_status.cgi", () => Json(new JsonObject { ["endpointsFree"] = Load()["endpointsFree"]?.ToString() is "true" or "1" ? 1 : 0 }));
app.MapGet("/getSelfProvision.cgi", () => Json(Load()["provisioning"]));
app.MapPost("/setSelfProvision.cgi", (JsonObject body) => Save(state => Merge(state, "provisioning", body)));
app.MapGet("/getAccount.cgi", () => Json(Load()["account"]));
app.MapPost("/setAccount.cgi", (JsonObject body) => Save(state => Merge(state, "account", body)));
app.MapPost("/restart.cgi", () => Save(state =>
{
    var restarts = (state["restarts"]?.GetValue<int>() ?? 0) + 1;
    state["restarts"] = restarts;
    return new JsonObject { ["restarts"] = restarts };
}));

await app.StartAsync();
Console.WriteLine($"{new UriBuilder("https", address.ToString()).Uri.AbsoluteUri} {certificate.GetCertHashString(HashAlgorithmName.SHA256)}");
Console.Out.Flush();
await app.WaitForShutdownAsync();

partial class Program
{
    const string Page = """
        <!DOCTYPE html>
        <html lang="pt-BR"><head><meta charset="utf-8"><title>TIP 125i</title></head><body>
        <nav><a href="#/status">Status</a> | <a href="#/update">Atualização</a> | <a href="#/account/1">Conta 1</a> | <a href="#/restart">Reiniciar</a></nav>
        <div id="view"></div>
        <script>
        const $ = id => document.getElementById(id), view = $("view");
        const options = { credentials: "same-origin", cache: "no-store" };
        const get = path => fetch(location.origin + path, options).then(r => r.ok ? r.json() : Promise.reject(r.status));
        const post = (path, body) => fetch(location.origin + path, { ...options, method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(body) });
        const esc = s => String(s ?? "").replace(/[&<>"]/g, c => `&#${c.charCodeAt(0)};`);
        const flags = ["enabled", "onBoot", "repeat", "weekly", "active", "sendRegister"];
        const P = { enabled: ["update_enable_config", "Habilitar"], protocol: ["update_protocol", "Protocolo"], server: ["update_url_server", "Servidor"],
          path: ["update_path", "Caminho"], auth: ["update_auth_type", "Autenticação"], username: ["update_username", "Usuário"], password: ["update_password", "Senha"],
          onBoot: ["update_turn_on", "Atualizar ao ligar"], repeat: ["update_repeat", "Repetir"], interval: ["update_interval", "Intervalo"], weekly: ["update_weekly", "Semanal"] };
        const A = { active: ["account_active", "Conta ativa"], transport: ["transport", "Transporte"], displayName: ["line_caller_id", "Nome de Identificação"],
          registrationName: ["line_caller_name", "Nome de registro"], sendRegister: ["send_register", "Enviar registro"], authUser: ["line_auth_user", "Usuário de autenticação"], sipServer: ["sip_server", "Servidor SIP"] };
        const form = (map, data, extra) => Object.entries(map).map(([k, [id, label]]) => `<p><label for="${id}">${label}</label> ` +
          (flags.includes(k) ? `<input type="checkbox" id="${id}"${data[k] ? " checked" : ""}>`
            : Array.isArray(extra[k]) ? `<select id="${id}">${extra[k].map(([v, t]) => `<option value="${v}"${v === data[k] ? " selected" : ""}>${t}</option>`).join("")}</select>`
            : `<input id="${id}" value="${esc(data[k])}"${extra[k] ?? ""}>`) + "</p>").join("") + `<button type="button" id="saveButton">Salvar</button>`;
        const values = map => Object.fromEntries(Object.entries(map).map(([k, [id]]) => [k, flags.includes(k) ? $(id).checked : $(id).value]));
        const sync = () => {
          if (!$("update_enable_config")) return;
          $("update_url_server").disabled = $("update_path").disabled = !$("update_enable_config").checked;
          $("update_username").disabled = $("update_password").disabled = $("update_auth_type").value === "none";
        };
        const views = {
          "#/status": async () => { const s = await get("/status.cgi");
            return `<p>Produto: ${esc(s.product)} ${esc(s.branch)}</p><p>MAC WAN: <span id="wan_mac_address">${esc(s.wanMac)}</span></p><p>Registro da conta 1: ${esc(s.account?.user1)}</p>`; },
          "#/update": async () => `<ul><li id="li_Autoprovisionamento"><a href="javascript:void 0">Autoprovisionamento</a></li></ul><div id="tab"></div>`,
          "#/account/1": async () => { const a = await get("/getAccount.cgi");
            return form(A, a, { transport: [["udp", "UDP"], ["tcp", "TCP"], ["tls", "TLS"]], displayName: ` maxlength="${esc(a.displayNameMaxLength)}"` }); },
          "#/restart": async () => `<button type="button" ng-click="resetSystem()">Reiniciar o telefone</button>`
        };
        let seq = 0;
        const route = async () => {
          const n = ++seq;
          view.innerHTML = "";
          try {
            const html = await views[location.hash]?.() ?? "";
            if (n === seq) { view.innerHTML = html; sync(); }
          } catch { if (n === seq) view.textContent = "Falha ao carregar os dados do telefone."; }
        };
        const tab = async () => {
          const n = seq, p = await get("/getSelfProvision.cgi");
          if (n !== seq || !$("tab")) return;
          $("tab").innerHTML = form(P, p, { protocol: [["tftp", "TFTP"], ["http", "HTTP"], ["https", "HTTPS"], ["ftp", "FTP"]],
            auth: [["none", "Nenhum"], ["username", "Usuário e Senha"]], password: ` type="password"` });
          sync();
        };
        view.addEventListener("click", e => {
          if (e.target.closest("#li_Autoprovisionamento")) tab();
          else if (e.target.closest("[ng-click]") && confirm("Deseja reiniciar o telefone?")) post("/restart.cgi", {});
          else if (e.target.id === "saveButton") location.hash === "#/update" ? post("/setSelfProvision.cgi", values(P)) : post("/setAccount.cgi", values(A));
          sync();
        });
        view.addEventListener("change", sync);
        view.addEventListener("input", sync);
        addEventListener("hashchange", route);
        route();
        </script></body></html>
        """;
}
