// Stand-in for the types of Microsoft.Web.WebView2.Core that src/ uses: the real package needs the
// Edge WebView2 runtime, which exists only on Windows. Same namespaces, names and signatures.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException(string message) : Exception(message);

public sealed class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
{
    public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
}

public sealed class CoreWebView2ControllerOptions
{
    public string? ProfileName { get; set; }

    public bool IsInPrivateModeEnabled { get; set; }
}

public sealed class CoreWebView2Settings
{
    public bool IsPasswordAutosaveEnabled { get; set; }

    public bool IsGeneralAutofillEnabled { get; set; } = true;

    public bool AreDevToolsEnabled { get; set; } = true;

    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
}

public enum CoreWebView2WebResourceContext
{
    All,
}

[Flags]
public enum CoreWebView2WebResourceRequestSourceKinds
{
    All = -1,
}

public enum CoreWebView2ServerCertificateErrorAction
{
    AlwaysAllow,
    Cancel,
    Default,
}

public enum CoreWebView2PermissionState
{
    Default,
    /// <summary>
    /// Deny is 1 here and there is no Allow, whereas in WebView2 Allow is 1 and Deny 2, so the same
    /// number means another state in each.
    /// </summary>
    Deny,
}

public enum CoreWebView2ScriptDialogKind
{
    Alert,
    Confirm,
    Prompt,
    Beforeunload,
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;

    public bool Cancel { get; set; }
}

/// <summary>Declared so that code can attach; the stand-in never raises it.</summary>
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

/// <summary>Declared so that code can attach; the stand-in never raises it.</summary>
public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }

    public bool SavesInProfile { get; set; }
}

public sealed class CoreWebView2WebResourceRequest(string uri, string method)
{
    public string Uri { get; } = uri;

    public string Method { get; } = method;
}

public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    public Stream? Content { get; } = content;

    public int StatusCode { get; } = statusCode;

    public string ReasonPhrase { get; } = reasonPhrase;

    public string Headers { get; } = headers;
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;

    public CoreWebView2WebResourceResponse? Response { get; set; }
}

/// <summary>
/// Only the status code is kept, whereas WebView2's response view also gives headers, the reason
/// phrase and GetContentAsync.
/// </summary>
public sealed class CoreWebView2WebResourceResponseView(int statusCode)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;

    public CoreWebView2WebResourceResponseView Response { get; } = response;
}

public sealed class CoreWebView2BasicAuthenticationResponse
{
    public string UserName { get; set; } = "";

    public string Password { get; set; } = "";
}

public sealed class CoreWebView2BasicAuthenticationRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;

    public CoreWebView2BasicAuthenticationResponse Response { get; } = new();

    public bool Cancel { get; set; }
}

public sealed class CoreWebView2Certificate(X509Certificate2 certificate)
{
    public string ToPemEncoding() =>
        "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
}

public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs(string requestUri, CoreWebView2Certificate serverCertificate) : EventArgs
{
    public string RequestUri { get; } = requestUri;

    public CoreWebView2Certificate ServerCertificate { get; } = serverCertificate;

    public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
}

/// <summary>The dialog is accepted only when a handler calls <see cref="Accept"/>.</summary>
public sealed class CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind, string uri, string message) : EventArgs
{
    public CoreWebView2ScriptDialogKind Kind { get; } = kind;

    public string Uri { get; } = uri;

    public string Message { get; } = message;

    internal bool Accepted { get; private set; }

    public void Accept() => Accepted = true;
}
