/*
 * Points a phone's provisioning form at a fixed HTTPS endpoint through an injected device,
 * checking before each change that the phone's MAC matches the expected one. Apply reads the
 * current form and derives the desired form from it. It writes only when the two differ and the
 * phone is idle, after first saving an encrypted copy of the old form. It then confirms the write
 * by reading back. On most failures it restores and rechecks the old form.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
namespace BriviNor;
public sealed class Tip125:IDisposable
{
private readonly ITip125Device device;
/// <summary>
/// When set, receives the MAC and prior form in place of the encrypted file written by SaveBackup.
/// </summary>
internal Action<string,JsonObject>? TestBackup;
internal Tip125(ITip125Device device)=>this.device=device;
public Tip125(FoundPhone phone,string username,string password):this(new Tip125WebView(phone,username,password)){}
public Task<Identity> Identify(CancellationToken ct)=>device.Identify(ct);
public Task<JsonObject> Read(CancellationToken ct)=>device.Read(ct);
public Task<bool> IsRegistered(CancellationToken ct)=>device.IsRegistered(ct);
public async Task<SipAccountSyncResult> SynchronizeDownloadedAccount(string? expectedMac,string sipUsername,string displayName,CancellationToken ct)
{
// A blank username returns Unmatched before the phone is contacted, so no MAC check happens.
if(string.IsNullOrWhiteSpace(sipUsername))return SipAccountSyncResult.Unmatched;
var identity=await Identify(ct);
if(identity.Mac!=Network.Mac(expectedMac))throw new InvalidOperationException("O MAC mudou. A conta SIP não foi atualizada.");
return await device.SynchronizeDownloadedAccount(sipUsername,displayName,ct);
}
static readonly string[]RequiredFormKeys=["enabled","protocol","server","path","auth","username","password","onBoot"];
public static JsonObject Desired(JsonObject before,JsonNode credentials)
{
// Accepts only an https URL on that host with the default port, no user info, query or fragment,
// and a path that ends in a lowercase hyphenated GUID plus a trailing slash.
if(!Uri.TryCreate(credentials["url"]?.ToString(),UriKind.Absolute,out var endpoint)||endpoint.Scheme!="https"||endpoint.Host!="voice.provider.example"||!endpoint.IsDefaultPort||endpoint.UserInfo.Length!=0||endpoint.Query.Length!=0||endpoint.Fragment.Length!=0||!Regex.IsMatch(endpoint.AbsolutePath,"^/api/provisioning/phones/[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}/$"))throw new InvalidOperationException("Endereço de provisionamento inesperado.");
var username=credentials["username"]?.ToString();var password=credentials["password"]?.ToString();
if(string.IsNullOrEmpty(username)||string.IsNullOrEmpty(password))throw new InvalidOperationException("O painel não forneceu as credenciais de provisionamento.");
// Cloning leaves before untouched, because Apply still needs it for comparison, backup and
// rollback.
var desired=before.DeepClone().AsObject();
desired["enabled"]=true;desired["protocol"]="https";desired["server"]=endpoint.Host;desired["path"]=endpoint.AbsolutePath;
desired["auth"]="username";desired["username"]=username;desired["password"]=password;desired["onBoot"]=true;
// Schedule flags are cleared only when the phone already reports them, so no keys are added.
if(desired.ContainsKey("repeat"))desired["repeat"]=false;if(desired.ContainsKey("weekly"))desired["weekly"]=false;return desired;
}
/// <summary>
/// Returns false whenever expected lacks a required key, even if both objects are equal.
/// </summary>
public static bool Matches(JsonObject expected,JsonObject actual)=>RequiredFormKeys.All(expected.ContainsKey)&&JsonNode.DeepEquals(expected,actual);
public async Task<bool> Apply(string? expectedMac,JsonNode credentials,CancellationToken ct)
{
var identity=await Identify(ct);var username=credentials["username"]?.ToString();
// The provisioning username must resolve to the phone's MAC, which ties the credentials to this
// device.
if(string.IsNullOrEmpty(username)||identity.Mac!=Network.Mac(expectedMac)||identity.Mac!=Network.Mac(username))throw new InvalidOperationException("O MAC confirmado no telefone não corresponde ao vínculo do painel.");
var before=await Read(ct);var desired=Desired(before,credentials);if(Matches(desired,before))return false;
if(!await device.IsIdle(ct))throw new PhoneBusyException();
if(TestBackup is null)SaveBackup(identity.Mac,before);else TestBackup(identity.Mac,before);
// After the backup, the write and read-back run on their own 55-second token, so the caller's
// token no longer cancels them.
ct.ThrowIfCancellationRequested();using var transaction=new CancellationTokenSource(TimeSpan.FromSeconds(55));
try
{
await device.Write(desired,transaction.Token);
var after=await Read(transaction.Token);if(!Matches(desired,after))throw new InvalidOperationException("A releitura não confirmou a configuração.");return true;
}
catch (TipFormException)
{
// Form errors propagate without a rollback.
throw;
}
catch
{
try
{
// Rollback gets a fresh budget because the transaction token may already have expired.
using var rollback=new CancellationTokenSource(TimeSpan.FromSeconds(45));
if(!await device.IsIdle(rollback.Token))throw new PhoneBusyException();
await device.Write(before,rollback.Token);
// Any rollback failure, including a mismatched re-read, becomes the message below.
var restored=await Read(rollback.Token);if(!Matches(before,restored))throw new IOException();
}
catch{throw new InvalidOperationException("A gravação e a restauração não foram confirmadas. Confira o aparelho. O backup protegido está em %LOCALAPPDATA%\\BriviNor\\Backups.");}
throw new InvalidOperationException("A gravação falhou. A configuração anterior foi restaurada e conferida.");
}}

static void SaveBackup(string mac,JsonObject before)
{
var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BriviNor","Backups");Directory.CreateDirectory(dir);
// CurrentUser scope means only this Windows account can decrypt the backup.
var payload=Encoding.UTF8.GetBytes(before.ToJsonString());var protectedPayload=ProtectedData.Protect(payload,null,DataProtectionScope.CurrentUser);
// The MAC plus a millisecond UTC stamp keeps repeated backups for one phone distinct.
File.WriteAllBytes(Path.Combine(dir,$"{mac}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.dpapi"),protectedPayload);
}
public async Task RestartIfIdle(string? expectedMac,CancellationToken ct)
{
if((await Identify(ct)).Mac!=Network.Mac(expectedMac))throw new InvalidOperationException("O MAC do aparelho mudou. O reinício foi bloqueado.");
if(!await device.IsIdle(ct))throw new PhoneBusyException();
await device.Restart(ct);
}
public void Dispose()=>device.Dispose();
}
