using MRemoteWin.Core;
using MRemoteWin.Rdp;
using Microsoft.Web.WebView2.Core;

namespace MRemoteWin.Platform;

/// <summary>The Diagnostics tab's runtime checks. Where a feature has its own readiness
/// probe (RdpClientHost.AvailableClassId, the WebView2 runtime lookup) the check runs that
/// same probe; the remaining checks look for the files the feature needs.</summary>
internal static class ComponentDiagnostics
{
    /// <summary>The files the terminal host needs; terminal.html is the page the host
    /// loads, followed by xterm.js, its stylesheet and the fit addon.</summary>
    internal static readonly string[] TerminalFiles =
    [
        "Terminal/terminal.html",
        "Terminal/xterm/xterm.js", "Terminal/xterm/xterm.css",
        "Terminal/xterm/addon-fit.js",
    ];

    /// <summary>Order matches the release smoke test's readiness checklist:
    /// RDP, WebView2, ssh, askpass, terminal.</summary>
    public static IReadOnlyList<ComponentCheck> Collect()
    {
        // File checks resolve against the application's folder, not the current working directory.
        string root = AppContext.BaseDirectory;
        // A probe returns the text shown when the component is there and null when it is not. The
        // file checks pass the relative path as `missing`, so the row names the absent file.
        return
        [
            Run("RDP (ActiveX)",
                probe: () => RdpClientHost.AvailableClassId() is not null
                    ? Strings.DiagnosticsRdpRegistered : null,
                missing: Strings.DiagnosticsRdpMissing, remedy: Strings.DiagnosticsRdpRemedy),
            Run("WebView2", probe: WebViewVersion,
                missing: Strings.WebView2Missing, remedy: Strings.DiagnosticsWebViewRemedy),
            Run("OpenSSH", probe: () => ComponentCheck.HasFiles(root, ["ssh/ssh.exe"]) ? Strings.DiagnosticsFilePresent : null,
                missing: "ssh/ssh.exe", remedy: Strings.DiagnosticsReinstall),
            Run("SSH AskPass", probe: () => ComponentCheck.HasFiles(root, ["mrm-askpass.exe"]) ? Strings.DiagnosticsFilePresent : null,
                missing: "mrm-askpass.exe", remedy: Strings.DiagnosticsReinstall),
            Run("xterm.js", probe: () => ComponentCheck.HasFiles(root, TerminalFiles) ? Strings.DiagnosticsTerminalPresent : null,
                missing: Strings.DiagnosticsTerminalMissing, remedy: Strings.DiagnosticsReinstall),
        ];
    }

    /// <summary>The installed WebView2 runtime's version, or null when there is none.
    /// Asking does not create a user-data folder.</summary>
    private static string? WebViewVersion()
    {
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Only a missing runtime counts as absent; any other exception propagates to the
            // caller of the probe.
            return null;
        }
    }

    /// <summary>
    /// Fixes the check-failed text, so every row reports a failing probe with the same message.
    /// </summary>
    internal static ComponentCheck Run(string name, Func<string?> probe, string missing, string remedy) =>
        ComponentCheck.Run(name, probe, missing, remedy, Strings.DiagnosticsCheckFailed);
}
