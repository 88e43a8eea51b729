// Stand-in for Microsoft.Web.WebView2's WinForms control, because the Edge WebView2 runtime exists
// only on Windows: a plain Control whose CoreWebView2 is a page of headless Chromium.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>Events of the new page are raised on the SynchronizationContext current at this call.</summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions? controllerOptions = null)
    {
        CoreWebView2 ??= await Core.CoreWebView2.Create(environment, SynchronizationContext.Current);
        // A control disposed while its page was being made closes the page as soon as it exists.
        if (IsDisposed)
        {
            CoreWebView2.Close();
        }
    }

    /// <summary>Disposing the control disposes its browser context.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
        }

        base.Dispose(disposing);
    }
}
