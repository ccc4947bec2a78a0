using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace BrateTia
{
    internal sealed class ClientDeviceHostForm : Form
    {
        private const string WebViewRuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        private readonly string _targetUrl;
        private readonly (bool licensed, string orgId, string deviceId, string deviceToken) _contextSnapshot;
        private readonly EngineUiBridgeHost.LicenseInfoSnapshot _licenseInfo;
        private readonly Func<string, string, Task<(bool accepted, string message, string id)>> _forwardCommandAsync;
        private readonly Func<Task<(bool accepted, int attempt, string message)>> _startServerAsync;
        private readonly Func<bool> _isEngineConnected;
        private readonly Action<string>? _log;
        private readonly WebView2 _webView;
        private readonly Timer _statusTimer;
        private readonly Panel _overlayPanel;
        private readonly Label _overlayTitle;
        private readonly Label _overlayBody;
        private readonly Button _overlayRetryButton;
        private readonly Button _overlayOpenBrowserButton;
        private bool? _lastPostedIpcConnected;

        public ClientDeviceHostForm(
            string targetUrl,
            (bool licensed, string orgId, string deviceId, string deviceToken) contextSnapshot,
            EngineUiBridgeHost.LicenseInfoSnapshot licenseInfo,
            Func<string, string, Task<(bool accepted, string message, string id)>> forwardCommandAsync,
            Func<Task<(bool accepted, int attempt, string message)>> startServerAsync,
            Func<bool> isEngineConnected,
            Action<string>? log = null)
        {
            ArgumentNullException.ThrowIfNull(targetUrl);
            ArgumentNullException.ThrowIfNull(forwardCommandAsync);
            ArgumentNullException.ThrowIfNull(startServerAsync);
            ArgumentNullException.ThrowIfNull(isEngineConnected);
            _targetUrl = targetUrl;
            _contextSnapshot = contextSnapshot;
            _licenseInfo = licenseInfo;
            _forwardCommandAsync = forwardCommandAsync;
            _startServerAsync = startServerAsync;
            _isEngineConnected = isEngineConnected;
            _log = log;
            Text = "BrateTia Device Hub";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1366, 860);
            MinimumSize = new Size(1100, 720);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ShowIcon = true;
            ShowInTaskbar = true;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(15, 23, 42);

            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch
            {
                Icon = SystemIcons.Application;
            }

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = false,
                DefaultBackgroundColor = Color.FromArgb(15, 23, 42)
            };

            _statusTimer = new Timer { Interval = 3000 };
            _statusTimer.Tick += async (_, _) => await PublishBridgeStatusIfChangedAsync(force: false);

            _overlayTitle = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                Height = 44,
                Text = "Loading BrateTia Hub"
            };

            _overlayBody = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                ForeColor = Color.FromArgb(203, 213, 225),
                Dock = DockStyle.Top,
                Height = 60,
                Text = "Securing device context and preparing dashboard..."
            };

            _overlayRetryButton = new Button
            {
                Text = "Retry",
                Visible = false,
                Width = 96,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 64, 175),
                ForeColor = Color.White
            };
            _overlayRetryButton.FlatAppearance.BorderSize = 0;
            _overlayRetryButton.Click += async (_, _) => await InitializeWebViewAsync();

            _overlayOpenBrowserButton = new Button
            {
                Text = "Open in browser",
                Visible = false,
                Width = 130,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(55, 65, 81),
                ForeColor = Color.White
            };
            _overlayOpenBrowserButton.FlatAppearance.BorderSize = 0;
            _overlayOpenBrowserButton.Click += (_, _) => OpenExternalBrowser(includeRuntimeBanner: false);

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 42,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            buttonPanel.Controls.Add(_overlayRetryButton);
            buttonPanel.Controls.Add(_overlayOpenBrowserButton);

            var cardPanel = new Panel
            {
                BackColor = Color.FromArgb(24, 32, 54),
                Width = 520,
                Height = 220
            };
            cardPanel.Controls.Add(buttonPanel);
            cardPanel.Controls.Add(_overlayBody);
            cardPanel.Controls.Add(_overlayTitle);

            _overlayPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(220, 8, 12, 24),
                Visible = true
            };
            _overlayPanel.Controls.Add(cardPanel);
            _overlayPanel.Resize += (_, _) =>
            {
                cardPanel.Left = Math.Max(0, (_overlayPanel.ClientSize.Width - cardPanel.Width) / 2);
                cardPanel.Top = Math.Max(0, (_overlayPanel.ClientSize.Height - cardPanel.Height) / 2);
                ApplyRoundedCorners(cardPanel, 18);
            };

            Controls.Add(_overlayPanel);
            Controls.Add(_webView);

            Load += OnLoadAsync;
            FormClosed += (_, _) =>
            {
                _statusTimer.Stop();
                _statusTimer.Dispose();
                _log?.Invoke("Client device host form closed.");
            };
        }

        private async void OnLoadAsync(object? sender, EventArgs e)
        {
            await InitializeWebViewAsync();
        }

        private async Task InitializeWebViewAsync()
        {
            ShowOverlay(
                "Loading BrateTia Hub",
                "Securing device context and preparing dashboard...",
                showRetry: false,
                showOpenBrowser: false);
            try
            {
                if (_webView.CoreWebView2 is not null)
                {
                    // Retry: the control keeps its environment and handlers, so only the page is asked for again.
                    _webView.CoreWebView2.NavigateWithWebResourceRequest(_webView.CoreWebView2.Environment.CreateWebResourceRequest(
                        _targetUrl, "GET", Stream.Null, BuildNavigationHeaders()));
                    return;
                }

                var userDataFolder = Path.Combine(SharedLib.Helpers.AppDataUtils.GetUserDataDirectory(), "WebView2");
                Directory.CreateDirectory(userDataFolder);
                _log?.Invoke("WebView user data folder: " + userDataFolder);
                _log?.Invoke("WebView target URL (raw): " + _targetUrl);
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
                await _webView.EnsureCoreWebView2Async(environment);
                _webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                _webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                _webView.CoreWebView2.ProcessFailed += (_, args) =>
                {
                    _log?.Invoke($"WebView process failed: Kind={args.ProcessFailedKind}, Reason={args.Reason}, ExitCode={args.ExitCode}");
                };
                _webView.CoreWebView2.WebMessageReceived += (_, args) =>
                {
                    if (!IsTargetOrigin(args.Source))
                    {
                        _log?.Invoke("WebView message ignored from source: " + args.Source);
                        return;
                    }

                    _ = HandleWebMessageAsync(args.WebMessageAsJson);
                };
                _webView.CoreWebView2.NavigationStarting += (_, args) =>
                    _log?.Invoke($"WebView navigation starting: {args.Uri}; IsUserInitiated={args.IsUserInitiated}; IsRedirected={args.IsRedirected}");
                _webView.CoreWebView2.NavigationCompleted += (_, args) =>
                {
                    _log?.Invoke($"WebView navigation completed: Success={args.IsSuccess}, Status={args.WebErrorStatus}");
                    if (args.IsSuccess)
                    {
                        // Hide loading overlay immediately so web content is visible.
                        ShowOverlay(string.Empty, string.Empty, showRetry: false, showOpenBrowser: false, visible: false);
                    }
                    else
                    {
                        ShowOverlay(
                            "Connection issue",
                            "BrateTia Hub could not load. Please check internet connection and retry.",
                            showRetry: true,
                            showOpenBrowser: true);
                    }
                };

                var navigationRequest = _webView.CoreWebView2.Environment.CreateWebResourceRequest(
                    _targetUrl,
                    "GET",
                    Stream.Null,
                    BuildNavigationHeaders());
                _webView.CoreWebView2.NavigateWithWebResourceRequest(navigationRequest);
                _log?.Invoke("WebView host launched: " + _targetUrl);
                _statusTimer.Start();
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                _log?.Invoke("WebView runtime missing: " + ex.Message);
                OpenExternalBrowser(includeRuntimeBanner: true);
                Close();
            }
            catch (Exception ex)
            {
                _log?.Invoke("WebView host launch failed: " + ex.Message);
                ShowOverlay(
                    "Unable to load hub",
                    "BrateTia Hub failed to initialize. You can retry or open in browser.",
                    showRetry: true,
                    showOpenBrowser: true);
            }
        }

        private async Task HandleWebMessageAsync(string? rawJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(rawJson);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;
                if (string.IsNullOrWhiteSpace(type))
                {
                    return;
                }

                _log?.Invoke($"WebView page message: {rawJson}");

                if (string.Equals(type, "msec-client-ready", StringComparison.OrdinalIgnoreCase))
                {
                    await SendInitialContextToPageAsync();
                    return;
                }

                if (string.Equals(type, "host-close", StringComparison.OrdinalIgnoreCase))
                {
                    _log?.Invoke("WebView page requested host close (engine terminate); closing hub window.");
                    try
                    {
                        if (InvokeRequired)
                            BeginInvoke(new Action(Close));
                        else
                            Close();
                    }
                    catch { }
                    return;
                }

                if (string.Equals(type, "msec-client-command", StringComparison.OrdinalIgnoreCase))
                {
                    var command = root.TryGetProperty("command", out var commandProp)
                        ? commandProp.GetString() ?? string.Empty
                        : string.Empty;
                    var parameter = root.TryGetProperty("parameter", out var paramProp)
                        ? paramProp.GetString() ?? string.Empty
                        : string.Empty;

                    var result = await _forwardCommandAsync(command, parameter);
                    PostWebMessage(new
                    {
                        type = "msec-client-command-ack",
                        id = result.id,
                        accepted = result.accepted,
                        message = result.message,
                        sentAtUtc = DateTimeOffset.UtcNow
                    });

                    if (!result.accepted && string.Equals(result.message, "BrateTia is not connected right now.", StringComparison.OrdinalIgnoreCase))
                    {
                        await PublishBridgeStatusIfChangedAsync(force: true);
                    }
                    return;
                }

                if (string.Equals(type, "msec-start-server", StringComparison.OrdinalIgnoreCase))
                {
                    var result = await _startServerAsync();
                    PostWebMessage(new
                    {
                        type = "msec-start-server-ack",
                        accepted = result.accepted,
                        pid = result.attempt,
                        message = result.message,
                        sentAtUtc = DateTimeOffset.UtcNow
                    });
                    await PublishBridgeStatusIfChangedAsync(force: true);
                    return;
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke("WebView message parse failed: " + ex.Message);
            }
        }

        private async Task SendInitialContextToPageAsync()
        {
            PostWebMessage(new
            {
                type = "msec-bridge-ready",
                sentAtUtc = DateTimeOffset.UtcNow
            });

            PostWebMessage(new
            {
                type = "msec-device-context",
                orgId = _contextSnapshot.orgId,
                deviceId = _contextSnapshot.deviceId,
                deviceToken = _contextSnapshot.deviceToken,
                licensed = _contextSnapshot.licensed,
                license = new
                {
                    orgId = _licenseInfo.OrgId,
                    licenseOrgId = _licenseInfo.LicenseOrgId,
                    licenseType = _licenseInfo.LicenseType,
                    licenseEmail = _licenseInfo.LicenseEmail,
                    licenseKeyMasked = _licenseInfo.LicenseKeyMasked,
                    isLicensed = _licenseInfo.IsLicensed
                },
                sentAtUtc = DateTimeOffset.UtcNow
            });

            _log?.Invoke($"WebView host sent context to page: Licensed={_contextSnapshot.licensed}, OrgIdPresent={!string.IsNullOrWhiteSpace(_contextSnapshot.orgId)}, DeviceIdPresent={!string.IsNullOrWhiteSpace(_contextSnapshot.deviceId)}, TokenLength={_contextSnapshot.deviceToken?.Length ?? 0}");

            await PublishBridgeStatusIfChangedAsync(force: true);
        }

        private Task PublishBridgeStatusIfChangedAsync(bool force)
        {
            try
            {
                if (_webView.CoreWebView2 == null)
                {
                    return Task.CompletedTask;
                }

                var connected = _isEngineConnected();
                if (!force && _lastPostedIpcConnected.HasValue && _lastPostedIpcConnected.Value == connected)
                {
                    return Task.CompletedTask;
                }

                _lastPostedIpcConnected = connected;
                PostWebMessage(new
                {
                    type = "msec-bridge-status",
                    ipcConnected = connected,
                    message = connected ? "Engine IPC connected." : "Engine IPC disconnected.",
                    sentAtUtc = DateTimeOffset.UtcNow
                });
                _log?.Invoke($"WebView host bridge status: Connected={connected}");
            }
            catch (Exception ex)
            {
                _log?.Invoke("WebView bridge status publish failed: " + ex.Message);
            }

            return Task.CompletedTask;
        }

        private void PostWebMessage(object payload)
        {
            if (_webView.CoreWebView2 == null)
            {
                return;
            }

            var json = JsonSerializer.Serialize(payload);
            _webView.CoreWebView2.PostWebMessageAsJson(json);
        }

        private string BuildNavigationHeaders()
        {
            var headers = new List<string>
            {
                "X-BrateTia-Client: desktop-hub"
            };

            if (!string.IsNullOrWhiteSpace(_contextSnapshot.orgId))
            {
                headers.Add("X-BrateTia-OrgId: " + _contextSnapshot.orgId);
            }

            if (!string.IsNullOrWhiteSpace(_contextSnapshot.deviceId))
            {
                headers.Add("X-BrateTia-DeviceId: " + _contextSnapshot.deviceId);
            }

            return string.Join("\r\n", headers);
        }

        private void OpenExternalBrowser(bool includeRuntimeBanner)
        {
            try
            {
                var fallbackUrl = _targetUrl;
                fallbackUrl = AppendQuery(fallbackUrl, "debug", "true");
                if (includeRuntimeBanner)
                {
                    fallbackUrl = AppendQuery(fallbackUrl, "runtimeInstall", "1");
                    fallbackUrl = AppendQuery(fallbackUrl, "runtimeInstallUrl", WebViewRuntimeDownloadUrl);
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = fallbackUrl,
                    UseShellExecute = true
                });

                _log?.Invoke("Opened browser fallback URL: " + fallbackUrl);
            }
            catch (Exception ex)
            {
                _log?.Invoke("Failed to open browser fallback URL: " + ex.Message);
            }
        }

        private bool IsTargetOrigin(string? source)
        {
            if (!Uri.TryCreate(_targetUrl, UriKind.Absolute, out var target)
                || !Uri.TryCreate(source, UriKind.Absolute, out var actual))
            {
                return false;
            }

            return string.Equals(target.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(target.Host, actual.Host, StringComparison.OrdinalIgnoreCase)
                && target.Port == actual.Port;
        }

        private static string AppendQuery(string url, string key, string value)
        {
            var separator = url.Contains('?') ? "&" : "?";
            return $"{url}{separator}{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value)}";
        }

        private void ShowOverlay(string title, string body, bool showRetry, bool showOpenBrowser, bool visible = true)
        {
            _overlayTitle.Text = title;
            _overlayBody.Text = body;
            _overlayRetryButton.Visible = showRetry;
            _overlayOpenBrowserButton.Visible = showOpenBrowser;
            _overlayPanel.Visible = visible;
            _overlayPanel.BringToFront();
        }

        private static void ApplyRoundedCorners(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0)
            {
                return;
            }

            using var path = CreateRoundRectPath(new Rectangle(0, 0, control.Width, control.Height), radius);
            control.Region = new Region(path);
        }

        private static GraphicsPath CreateRoundRectPath(Rectangle bounds, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
