/*
 * Hosts a WebView2 browser in a WinForms window that is locked to one HTTPS origin, with a button
 * bar on top and a status label at the bottom. Main either runs a one-shot diagnostics check that
 * writes a report file and sets the exit code, or starts the window. Once the form is shown,
 * OpenClub builds the browser environment, wires navigation, popup, permission and fullscreen
 * handlers, then loads the app page. Each navigation is checked by IsClub, and any address off the
 * origin goes to External, which hands only a few schemes to the shell. SetFullScreen keeps the
 * window state and bounds it saved so it can undo fullscreen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class SyvebexWindow : Form
{
    private const string Origin = "https://members.example";
    private readonly WebView2 web;
    private readonly Label status;
    private readonly FlowLayoutPanel tools;
    /// <summary>
    /// Set while OpenClub is running, so that the Shown handler and the Refresh button cannot start
    /// two initializations at once.
    /// </summary>
    private bool opening;
    private bool fullScreen;
    /// <summary>
    /// This field and savedBounds only hold meaningful values while fullScreen is true.
    /// </summary>
    private FormWindowState savedState;
    private Rectangle savedBounds;

    [STAThread]
    private static void Main(string[] args)
    {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // Diagnostics mode runs only when the single argument is exactly "--diagnostics". Any
        // other arguments start the normal window.
        if (args.Length == 1 && args[0] == "--diagnostics")
        {
            try
            {
                var runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // This is a blocking health request with a 15-second timeout. A timeout or a
                // non-success status throws, and the catch below writes "ERROR: …" with exit code
                // 1.
                using (var http = new System.Net.Http.HttpClient()) { http.Timeout = TimeSpan.FromSeconds(15); http.GetAsync(Origin + "/api/health").GetAwaiter().GetResult().EnsureSuccessStatusCode(); }
                // "HTTPS=OK" is written only after the health request above has succeeded.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "Syvebex-windows-diagnostics.txt"), "Version=0.13.0\r\nRuntime=" + runtime + "\r\nHTTPS=OK\r\nOrigin=" + Origin);
                Environment.ExitCode = 0;
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(Path.GetTempPath(), "Syvebex-windows-diagnostics.txt"), "ERROR: " + ex.Message); Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SyvebexWindow());
    }

    private SyvebexWindow()
    {
        web = new WebView2();
        status = new Label();
        tools = new FlowLayoutPanel();
        Text = "DORNEREX · мой клуб";
        Width = 1280; Height = 900;
        MinimumSize = new Size(440, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(242, 244, 245);
        AutoScaleMode = AutoScaleMode.Dpi;

        status.Dock = DockStyle.Bottom; status.Height = 24;
        status.Font = new Font("Segoe UI", 8F); status.TextAlign = ContentAlignment.MiddleCenter;
        status.Text = "Подключаем клуб…";

        tools.Dock = DockStyle.Top; tools.Height = 44; tools.Padding = new Padding(6);
        tools.BackColor = Color.FromArgb(21, 27, 32);
        AddTool("← Назад", () => { if (web.CoreWebView2 != null && web.CanGoBack) web.GoBack(); });
        AddTool("Мой клуб", () => { if (web.CoreWebView2 != null) web.Source = new Uri(Origin + "/app"); });
        // If the browser core never initialized, for example because the runtime was missing,
        // Refresh retries the whole OpenClub sequence instead of reloading.
        AddTool("Обновить", async () =>
        {
            if (web.CoreWebView2 != null) web.Reload();
            else await OpenClub();
        });
        AddTool("В браузере ↗", () => External(Origin + "/app"));

        web.Dock = DockStyle.Fill;
        // The fill control is added before the docked bars, so the top and bottom bars claim their
        // space first and the browser takes what is left.
        Controls.Add(web); Controls.Add(tools); Controls.Add(status);
        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "club.ico");
        if (File.Exists(iconPath)) Icon = new Icon(iconPath);
        // Browser setup waits until the form is first shown, and the async handler runs
        // fire-and-forget.
        Shown += async (_, __) => await OpenClub();
    }

    private void AddTool(string title, Action action)
    {
        var button = new Button { Text = title, AutoSize = true, Height = 30,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 47, 55), ForeColor = Color.White,
            Font = new Font("Segoe UI", 9F), Margin = new Padding(3, 0, 3, 0) };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, __) => action();
        tools.Controls.Add(button);
    }

    private async System.Threading.Tasks.Task OpenClub()
    {
        if (opening) return;
        opening = true;
        try
        {
            string runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // An empty version string is handled like a missing runtime, so it leads to the
            // install prompt below.
            if (string.IsNullOrEmpty(runtime)) throw new WebView2RuntimeNotFoundException();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syvebex", "WebView");
            // A null browser folder selects the installed runtime. Profile data is kept in the
            // per-user folder built above.
            var environment = await CoreWebView2Environment.CreateAsync(null, folder);
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            // Popups never open new windows. Targets on the origin load in this view, and
            // everything else goes to External.
            web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; Uri u; if (IsClub(e.Uri, out u)) web.Source = u; else External(e.Uri); };
            web.CoreWebView2.NavigationStarting += (_, e) => { Uri u; if (!IsClub(e.Uri, out u)) { e.Cancel = true; External(e.Uri); } else status.Text = "Открываем DORNEREX…"; };
            web.CoreWebView2.NavigationCompleted += (_, e) => status.Text = e.IsSuccess ? "DORNEREX · единый кабинет клуба" : "Нет соединения. Проверьте интернет и нажмите «Обновить».";
            // Every permission request from a page, such as camera or location, is denied.
            web.CoreWebView2.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; };
            web.CoreWebView2.ContainsFullScreenElementChanged += (_, __) => SetFullScreen(web.CoreWebView2.ContainsFullScreenElement);
            web.CoreWebView2.ProcessFailed += (_, e) => { status.Text = "Не удалось продолжить просмотр. Нажмите «Обновить»."; };
            web.Source = new Uri(Origin + "/app");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            status.Text = "Нужен Microsoft Edge WebView2";
            if (MessageBox.Show("Для приложения нужен Microsoft Edge WebView2 Runtime. Открыть страницу Microsoft для установки?\nПосле установки снова откройте DORNEREX.", "DORNEREX", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                External("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
        catch (Exception ex)
        {
            status.Text = "Не удалось открыть клуб. Нажмите «Обновить».";
            MessageBox.Show(ex.Message, "DORNEREX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally { opening = false; }
    }

    private static bool IsClub(string address, out Uri u)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out u) && u.Scheme == "https" &&
            u.Host == "members.example" && u.IsDefaultPort && String.IsNullOrEmpty(u.UserInfo);
    }
    private static void External(string address)
    {
        // Relative addresses and addresses carrying user info are silently ignored.
        Uri u; if (!Uri.TryCreate(address, UriKind.Absolute, out u) || !String.IsNullOrEmpty(u.UserInfo)) return;
        if (u.Scheme != "https" && u.Scheme != "mailto" && u.Scheme != "tel" && u.Scheme != "tg" && u.Scheme != "vk") return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { MessageBox.Show("Не удалось открыть ссылку. Используйте кнопку «В браузере».", "DORNEREX"); }
    }
    private void SetFullScreen(bool enabled)
    {
        // Repeated events with the same state are ignored, so the saved state and bounds are not
        // overwritten while in fullscreen.
        if (enabled == fullScreen) return;
        fullScreen = enabled;
        // The state is set to Normal before the bounds are set to the screen, so a maximized
        // window actually takes the screen size. Restoring sets the bounds before the state, so a
        // window that was maximized comes back maximized with its earlier normal bounds.
        if (enabled) { savedState = WindowState; savedBounds = Bounds; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = Screen.FromControl(this).Bounds; tools.Visible = false; status.Visible = false; }
        else { FormBorderStyle = FormBorderStyle.Sizable; Bounds = savedBounds; WindowState = savedState; tools.Visible = true; status.Visible = true; }
    }
    /// <summary>
    /// The browser control is disposed when the form closes, before base close handling runs.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { web.Dispose(); base.OnFormClosed(e); }
}
