/*
 * Hosts the launcher page in a WebView2 control and relays JSON messages both ways between the
 * page and the controller. The constructor hands the controller callbacks for posting to the page,
 * picking a folder and reacting to the game starting or stopping. WebView2 itself is set up in
 * StartAsync once the window has loaded. The page comes from an embedded resource, each message
 * from it is handed to the controller by its "cmd", and http(s) links open in the system browser.
 * While the game runs, a tray icon stands in for the hidden window.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Ro3Emu.Patcher;
using Ro3Emu.Setup;

namespace Ro3Emu.Launcher;

/// <summary>The launcher's window: the page in WebView2, driven by <see cref="Ro3EmuController"/>.</summary>
public sealed class MainWindow : Window
{
    private readonly WebView2 _web = new();
    private readonly Ro3EmuController _controller;
    private readonly TrayIcon _tray;

    public MainWindow(LauncherConfig config, string exePath)
    {
        Title = "RO3Emu";
        Width = 1100;
        Height = 720;
        Content = _web;
        // Each callback passed here goes through the window's Dispatcher itself, so the controller
        // may call them from worker threads.
        _controller = new Ro3EmuController(exePath, Post, PickFolder, GameRunningChanged);
        _tray = new TrayIcon(exePath, "RO3Emu", ShowFromTray, Close);
        Loaded += async (_, _) => await StartAsync(config, exePath);
        Closed += (_, _) =>
        {
            _controller.Dispose();
            _tray.Dispose();
        };
    }

    private async Task StartAsync(LauncherConfig config, string exePath)
    {
        // Keeps WebView2's user data in a WebView2 folder under SetupHome.Root.
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(SetupHome.Root, "WebView2"));
        await _web.EnsureCoreWebView2Async(environment);
        var web = _web.CoreWebView2;
        web.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        };
        web.NavigationStarting += (_, e) =>
        {
            // StartsWith("http") matches both http and https; such navigations are cancelled and
            // opened in the browser, so the control keeps showing the launcher page.
            if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };
        web.WebMessageReceived += async (_, e) =>
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            // A message without "cmd", or with a null one, becomes "", which is still handed to
            // the controller.
            var cmd = message.RootElement.TryGetProperty("cmd", out var value) ? value.GetString() ?? "" : "";
            if (cmd == "ready")
            {
                // "ready" is still passed to the controller below after this notification.
                App.NotifyStarted();
            }
            await _controller.HandleAsync(cmd, message.RootElement);
        };
        using var page = typeof(MainWindow).Assembly.GetManifestResourceStream("ui/index.html")!;
        web.NavigateToString(await new StreamReader(page).ReadToEndAsync());
        // A hero the controller already holds wins; otherwise HeroImage loads one using the config
        // and the exe's folder. When both give null, nothing is posted.
        var hero = _controller.Hero ?? await HeroImage.LoadAsync(config, Path.GetDirectoryName(exePath)!, new RepositoryClient(), CancellationToken.None);
        if (hero is not null)
        {
            // Sent as a data: URL, so the page shows the picture without fetching it.
            Post(new { type = "hero", src = "data:" + hero.ContentType + ";base64," + Convert.ToBase64String(hero.Bytes) });
        }
    }

    /// <summary>Sends a message to the page; the setup code posts from worker threads too.</summary>
    private void Post(object message)
    {
        var json = JsonSerializer.Serialize(message);
        // InvokeAsync queues the send without blocking the caller; a message posted before
        // CoreWebView2 exists is dropped by the null check.
        Dispatcher.InvokeAsync(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
    }

    /// <summary>
    /// Invoke blocks the calling thread until the dialog closes; a cancelled dialog gives null.
    /// </summary>
    private string? PickFolder(string title) => Dispatcher.Invoke(() =>
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    });

    /// <summary>While the game runs the window waits in the tray.</summary>
    private void GameRunningChanged(bool running) => Dispatcher.Invoke(() =>
    {
        if (running)
        {
            _tray.Visible = true;
            _tray.ShowBalloon("RO3Emu", "RO3Emu waits here while you play.");
            // The tray icon is made visible before hiding, so there is always a way back to the
            // window.
            Hide();
        }
        else
        {
            ShowFromTray();
        }
    });

    private void ShowFromTray()
    {
        _tray.Visible = false;
        Show();
        Activate();
    }

    /// <summary>Opens a link in the user's browser.</summary>
    public static void OpenExternal(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
