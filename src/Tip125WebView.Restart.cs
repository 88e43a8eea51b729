/*
 * Holds the path of the POST request that Restart waits for after the confirm dialog is accepted.
 */
namespace BriviNor;

internal sealed partial class Tip125WebView
{
    private const string RestartPath = "/restart.cgi";
}
