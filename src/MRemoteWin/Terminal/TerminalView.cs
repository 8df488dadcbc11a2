using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MRemoteWin.Terminal;

/// <summary>
/// The SSH terminal: WebView2 showing <c>Terminal/terminal.html</c>, where xterm.js and its fit
/// add-on draw the screen. Keys typed there come back as <see cref="Input"/>; output goes in
/// through <see cref="Write"/>.
/// </summary>
internal sealed class TerminalView : Border, IDisposable
{
    /// <summary>
    /// The virtual host the Terminal folder is served under; the page loads over https from it.
    /// </summary>
    private const string Host = "terminal.mremotewin";
    private readonly WebView2 _web = new();
    private bool _disposed;

    /// <summary>The page is up, with the terminal's columns and rows.</summary>
    public event Action<int, int>? Ready;
    /// <summary>The terminal's columns and rows after the pane changed size.</summary>
    public event Action<int, int>? Resized;
    /// <summary>What the user typed or pasted, as the terminal encodes it.</summary>
    public event Action<string>? Input;
    /// <summary>The terminal could not be shown, with the reason (WebView2 missing, among others).</summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Starts WebView2 only on Loaded, and only once, since StartAsync does nothing when a core
    /// already exists.
    /// </summary>
    public TerminalView()
    {
        Child = _web;
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // Nothing to do when disposed, or when an earlier Loaded already created the core.
        if (_disposed || _web.CoreWebView2 is not null) return;
        try
        {
            // A null browser folder means the installed WebView2 runtime. All terminals share this
            // user data folder in the temp directory.
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Path.GetTempPath(), "mRemoteFG-WebView2"));
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception e) when (e is WebView2RuntimeNotFoundException or COMException or IOException or UnauthorizedAccessException)
        {
            // Reported through Failed instead of thrown, so a missing runtime only costs the
            // terminal and not the window.
            Failed?.Invoke(string.Format(Strings.TerminalStartFailed, e.Message));
            return;
        }
        // The view can be disposed while the core is still being created; stop before touching it.
        if (_disposed) return;
        var core = _web.CoreWebView2!;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        // Deny: only pages on this host itself may load files from the folder.
        core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "Terminal"),
            CoreWebView2HostResourceAccessKind.Deny);
        // Subscribed before Navigate, so the page's first "ready" message is not missed.
        core.WebMessageReceived += OnMessage;
        core.ProcessFailed += (_, e) => Failed?.Invoke(string.Format(Strings.TerminalStartFailed, e.ProcessFailedKind));
        core.Navigate($"https://{Host}/terminal.html");
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Message types not listed are ignored. A message without a field its case reads throws
        // here.
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        var root = message.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "ready":
                Ready?.Invoke(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32());
                break;
            case "resize":
                Resized?.Invoke(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32());
                break;
            case "input":
                // Null data is passed on as an empty string.
                Input?.Invoke(root.GetProperty("data").GetString() ?? "");
                break;
        }
    }

    /// <summary>Shows output on the terminal.</summary>
    public void Write(string text) =>
        _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "write", data = text }));

    /// <summary>Gives the terminal the keyboard.</summary>
    public void FocusTerminal()
    {
        // WPF focus goes to the control first, then the page is told to focus the terminal inside
        // it.
        _web.Focus();
        _web.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"focus\"}");
    }

    public void Dispose()
    {
        // Calling it again does nothing. The flag also stops a StartAsync that is still awaiting.
        if (_disposed) return;
        _disposed = true;
        _web.Dispose();
    }
}
