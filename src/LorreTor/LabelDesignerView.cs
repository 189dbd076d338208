/*
 * Shows a web-based Label Designer inside a WinForms panel, with a notice area that holds a
 * message and an "Open in browser" fallback. OpenAsync asks the supplied callback for the local
 * server address on every call. If the same address already loaded successfully, it only asks the
 * page to refresh. Otherwise it replaces the WebView2 control and navigates to the address. The
 * navigation and process-failure handlers, and ShowNotice, switch between the notice and the web
 * view, and all of them update the shared _ready flag.
 */
using System.Diagnostics;

namespace LorreTor;

internal sealed class LabelDesignerView : Panel
{
    /// <summary>
    /// Called on every open and every fallback, so a stopped server is noticed each time; null
    /// means no local server is available.
    /// </summary>
    private readonly Func<Uri?> _runningAddress;
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    private readonly TableLayoutPanel _notice = CompanionTheme.Stack();
    private readonly Label _message = CompanionTheme.Text("");
    private readonly Button _browser = CompanionTheme.Action("Open in browser");
    private Microsoft.Web.WebView2.WinForms.WebView2? _webView;
    private Uri? _address;
    /// <summary>
    /// _opening blocks re-entry while OpenAsync awaits; _ready becomes true only from a successful
    /// NavigationCompleted.
    /// </summary>
    private bool _opening;
    private bool _ready;

    public LabelDesignerView(Action backToSettings, Func<Uri?> runningAddress)
    {
        _runningAddress = runningAddress;
        Dock = DockStyle.Fill;
        BackColor = CompanionTheme.Surface;
        var bar = CompanionTheme.Grid(new ColumnStyle(), new ColumnStyle(SizeType.Percent, 100));
        bar.Padding = new Padding(12, 4, 12, 4);
        bar.Dock = DockStyle.Top;
        var back = CompanionTheme.Action("Back to settings", false);
        back.Click += (_, _) => backToSettings();
        var title = CompanionTheme.Heading("Label Designer");
        CompanionTheme.AddRow(bar, back, title);

        _notice.Dock = DockStyle.Top;
        _notice.Padding = new Padding(18);
        _message.Dock = DockStyle.Top;
        // Keeps the message wrapping inside the notice's 18-pixel padding on each side (36 in
        // total). Math.Max keeps the width at 1 or more, because a maximum width of 0 would remove
        // the limit, for example when the notice is 30 pixels wide.
        _notice.SizeChanged += (_, _) => _message.MaximumSize = new Size(Math.Max(1, _notice.ClientSize.Width - 36), 0);
        _browser.Click += (_, _) => OpenBrowser();
        CompanionTheme.AddRow(_notice, _message);
        CompanionTheme.AddRow(_notice, _browser);

        _content.Controls.Add(_notice);
        // The bar is added after the filled content so it docks at the top first, and the content
        // fills the remaining space.
        Controls.Add(_content);
        Controls.Add(bar);
    }

    public async Task OpenAsync()
    {
        var address = _runningAddress();
        if (address is null)
        {
            ShowNotice("Companion's local server is unavailable. Go back to settings and enable the local API.", false);
            return;
        }
        // A second call during an open in progress returns without doing anything.
        if (_opening) return;
        // Fast path: the same address is already loaded, so the page is refreshed in place instead
        // of being recreated.
        if (_ready && address == _address && _webView is not null)
        {
            _notice.Visible = false;
            _webView.Visible = true;
            try { await _webView.CoreWebView2.ExecuteScriptAsync("refreshDestination()"); }
            catch (InvalidOperationException)
            {
                _ready = false;
                ShowNotice("The embedded Label Designer stopped responding.", _runningAddress() is not null);
            }
            return;
        }
        _opening = true;
        try
        {
            _webView?.Dispose();
            _address = address;
            _ready = false;
            ShowNotice("Opening Label Designer…", false);
            // Throws WebView2RuntimeNotFoundException when the runtime is absent, which leads to
            // the browser-fallback notice below before any control is built.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            // A separate user-data folder keeps this designer's browser state apart from other
            // WebView2 hosts.
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TillPopper", "LabelDesignerWebView");
            var webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, Visible = false };
            _webView = webView;
            _content.Controls.Add(webView);
            webView.BringToFront();
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, profile);
            // The panel may have closed during the await, so the code stops before touching
            // disposed controls.
            if (IsDisposed) return;
            await webView.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            var core = webView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Only the exact designer address may load, so links elsewhere are cancelled; new
            // windows are also suppressed.
            core.NavigationStarting += (_, args) => args.Cancel = args.Uri != address.AbsoluteUri;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.NavigationCompleted += (_, args) =>
            {
                // A page served with a status of 400 or higher, such as 404, counts as a failure
                // even though the navigation succeeded.
                if (args.IsSuccess && args.HttpStatusCode < 400)
                {
                    _ready = true;
                    _notice.Visible = false;
                    webView.Visible = true;
                }
                // A navigation cancelled above leaves the loaded designer as it is.
                else if (!(_ready && args.WebErrorStatus == Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled))
                {
                    _ready = false;
                    ShowNotice("Label Designer couldn't load in Companion.", _runningAddress() is not null);
                }
            };
            core.ProcessFailed += (_, args) =>
            {
                // Only browser or renderer exits are treated as fatal; other failure kinds are
                // ignored.
                if (args.ProcessFailedKind is Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.BrowserProcessExited or
                    Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    _ready = false;
                    ShowNotice("The embedded Label Designer stopped responding.", _runningAddress() is not null);
                }
            };
            core.Navigate(address.AbsoluteUri);
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            ShowNotice("The Microsoft Edge WebView2 Runtime is missing. You can use Label Designer in your browser.", _runningAddress() is not null);
        }
        catch (Exception)
        {
            ShowNotice("Label Designer couldn't open inside Companion.", _runningAddress() is not null);
        }
        finally
        {
            // Cleared on every path, including the early returns after disposal, so later opens
            // are not blocked.
            _opening = false;
        }
    }

    private void ShowNotice(string message, bool offerBrowser)
    {
        if (IsDisposed) return;
        // The web view is hidden but kept, so the fast path can show it again later.
        if (_webView is not null) _webView.Visible = false;
        _message.Text = message;
        _browser.Visible = offerBrowser;
        _notice.Visible = true;
    }

    private void OpenBrowser()
    {
        var address = _runningAddress();
        if (address is null)
        {
            ShowNotice("Companion's local server stopped. Enable the local API in settings and try again.", false);
            return;
        }
        // UseShellExecute lets the shell open the URL in the default browser.
        try { Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception)
        {
            // Shows the address so it can be typed in by hand, and keeps the button for a retry.
            ShowNotice($"Couldn't open your default browser. Enter {address} in your browser.", true);
        }
    }
}
