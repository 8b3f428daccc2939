/*
 * Keeps a tray icon in step with the service's health for the lifetime of the message loop. The
 * constructor builds one 16×16 dot icon per health level, a menu and a 30-second timer, then polls
 * once at once so the icon does not wait a full interval for its first update. Each poll fetches
 * api/status, passes the JSON to TrayStatus.Evaluate and shows the result as the icon and the
 * tooltip. Opening the page goes through ConfigurationLauncher, and it waits for readiness only
 * when the launch options ask for it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileHub.Tray;

public sealed class TrayApplicationContext : ApplicationContext
{
    private const int PollIntervalMilliseconds = 30_000;
    private readonly Uri _uiUrl;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Icon _healthyIcon;
    private readonly Icon _attentionIcon;
    private readonly Icon _unreachableIcon;

    public TrayApplicationContext(TrayLaunchOptions options)
    {
        // Resolved once, so every poll and every opening of the page uses the same URL, and a
        // changed setting takes effect only after the tray restarts.
        _uiUrl = TrayUiUrl.Load();
        _healthyIcon = CreateGlyphIcon(Color.FromArgb(46, 160, 67));
        _attentionIcon = CreateGlyphIcon(Color.FromArgb(219, 154, 4));
        _unreachableIcon = CreateGlyphIcon(Color.FromArgb(139, 148, 158));

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open configuration", null, (_, _) => OpenConfiguration());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Exit());

        // The icon starts in the unreachable state until the first poll replaces it.
        _notifyIcon = new NotifyIcon
        {
            Icon = _unreachableIcon,
            Text = "Oblatec File Hub",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _notifyIcon.DoubleClick += (_, _) => OpenConfiguration();

        _timer = new System.Windows.Forms.Timer { Interval = PollIntervalMilliseconds };
        // A Windows Forms timer raises Tick on the UI thread, so the await in PollAsync resumes
        // there and the NotifyIcon is updated from the thread that owns it.
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        _ = PollAsync();
        if (options.OpenConfiguration)
        {
            // This waits up to ServiceReadiness.DefaultAttempts probes, DefaultInterval apart, and
            // then opens the page whether or not the service answered.
            _ = OpenConfigurationWhenReadyAsync();
        }
    }

    private Task OpenConfigurationWhenReadyAsync()
        => ConfigurationLauncher.OpenWhenReadyAsync(_uiUrl, _http, CancellationToken.None);

    private async Task PollAsync()
    {
        TrayHealth health;
        string text;
        try
        {
            // A missing JSON property (KeyNotFoundException), a value of the wrong kind
            // (InvalidOperationException), bad JSON, a network failure or the 5-second client
            // timeout (TaskCanceledException) all end in the catch below and show the unreachable
            // state.
            using var document = JsonDocument.Parse(await _http.GetStringAsync(new Uri(_uiUrl, "api/status")));
            (health, text) = TrayStatus.Evaluate(document.RootElement);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            health = TrayHealth.Unreachable;
            text = TrayStatus.UnreachableText;
        }

        // Any health value without its own icon falls to the unreachable one.
        _notifyIcon.Icon = health switch
        {
            TrayHealth.Healthy => _healthyIcon,
            TrayHealth.Attention => _attentionIcon,
            _ => _unreachableIcon,
        };
        // NotifyIcon.Text is limited to 63 characters on .NET Framework, which throws beyond that.
        _notifyIcon.Text = text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// The menu item and a double-click open the page at once, with no readiness wait.
    /// </summary>
    private void OpenConfiguration()
    {
        ConfigurationLauncher.Open(_uiUrl);
    }

    private void Exit()
    {
        _notifyIcon.Visible = false;
        ExitThread();
    }

    private static Icon CreateGlyphIcon(Color color)
    {
        using var bitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        using var brush = new SolidBrush(color);
        graphics.FillEllipse(brush, 2, 2, 12, 12);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first, so no further Tick can start a poll against the icon or
            // client disposed after it.
            _timer.Dispose();
            _notifyIcon.Dispose();
            _http.Dispose();
            _healthyIcon.Dispose();
            _attentionIcon.Dispose();
            _unreachableIcon.Dispose();
        }

        base.Dispose(disposing);
    }
}
