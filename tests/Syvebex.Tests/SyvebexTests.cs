/*
 * Drives the SyvebexWindow form, found by reflection in the Syvebex assembly, through its status
 * label, WebView2 control and toolbar buttons, and runs Syvebex.exe under mono for its diagnostics
 * report. Open installs a WinForms synchronization context, creates the form and waits for the
 * ready status on /app. Go performs an action or clicks a named button, then pumps messages until
 * the expected status and address appear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// What the program does, through SyvebexWindow, with the club server replacement up, under Xvfb.
public class SyvebexTests : IDisposable
{
    const string Club = "https://members.example", Ready = "DORNEREX · единый кабинет клуба";
    static readonly Type Window = Type.GetType("SyvebexWindow, Syvebex");
    Form window;
    /// <summary>
    /// Single throws unless the form has exactly one direct Label, and likewise one WebView2, so
    /// these also check the layout.
    /// </summary>
    Label Status => window.Controls.OfType<Label>().Single();
    WebView2 Web => window.Controls.OfType<WebView2>().Single();
    public void Dispose() => window?.Close();

    void Go(Action act, string status, string page, string tool = null)
    {
        // With a tool name, act is ignored and the single button with that text in the single
        // FlowLayoutPanel is clicked.
        if (tool != null) window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == tool).PerformClick(); else act();
        // Up to 1000 rounds of DoEvents and a 10 ms sleep, about ten seconds, let posted
        // navigation work run; the asserts then name whichever value still differs.
        for (int i = 0; i < 1000 && !(Status.Text == status && Web.Source?.AbsoluteUri == Club + page); i++) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.Equal(status, Status.Text); Assert.Equal(Club + page, Web.Source.AbsoluteUri);
    }

    void Open()
    {
        // Must precede the form: the stub's async Go resumes through this context after its HTTP
        // await, so that work is posted here and run by DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        window = (Form)Activator.CreateInstance(Window, true);
        Go(window.Show, Ready, "/app");
    }

    static int Diagnostics(string proxy)
    {
        var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Syvebex.exe") + " --diagnostics") { UseShellExecute = false };
        start.EnvironmentVariables["https_proxy"] = proxy;
        using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }
    static string Report => File.ReadAllText(Path.Combine(Path.GetTempPath(), "Syvebex-windows-diagnostics.txt"));

    [Fact]
    public void DiagnosticsReportsTheClubAndFailsWithoutIt()
    {
        // An empty proxy should exit 0 and write four CRLF lines: version, runtime, HTTPS=OK and
        // the origin.
        Assert.Equal(0, Diagnostics(""));
        Assert.Matches("^Version=0\\.13\\.0\r\nRuntime=.+\r\nHTTPS=OK\r\nOrigin=https://members\\.example$", Report);
        Assert.Equal(1, Diagnostics("http://127.0.0.1:9"));
        Assert.StartsWith("ERROR: ", Report);
    }

    [Fact]
    public void StartOpensTheClubWithItsIconAndTellsAMissingPage()
    {
        Open();
        Assert.Equal("DORNEREX · мой клуб", window.Text);
        Assert.Equal(32, window.Icon.Width);
        // The stub records the address before fetching, so Source stays /missing while the failed
        // fetch should set the no-connection status.
        Go(() => Web.Source = new Uri(Club + "/missing"), "Нет соединения. Проверьте интернет и нажмите «Обновить».", "/missing");
    }

    [Fact]
    public void ToolbarGoesBackHomeAndReloads()
    {
        Open();
        Go(() => Web.Source = new Uri(Club + "/news"), Ready, "/news");
        // The stub's history holds /app then /news, so Back lands on /app.
        Go(null, Ready, "/app", "← Назад");
        Go(() => Web.Source = new Uri(Club + "/news"), Ready, "/news");
        Go(null, Ready, "/app", "Мой клуб");
        Go(null, "Открываем DORNEREX…", "/app", "Обновить");
    }

    [Fact]
    public void OnlyClubPagesStayInTheWindow()
    {
        var isClub = Window.GetMethod("IsClub", BindingFlags.NonPublic | BindingFlags.Static);
        // Only the exact https origin on the default port without user info may pass, so the
        // scheme, host-suffix, port and user-info variants must be rejected.
        foreach (var address in new[] { Club + "/app", "http://members.example/app", "https://members.example.evil/app", Club + ":8443/app", "https://user@members.example/app" })
            Assert.Equal(address == Club + "/app", (bool)isClub.Invoke(null, new object[] { address, null }));
        Open();
        // An http club address is expected to end on the https /app page.
        Go(() => Web.Source = new Uri("http://members.example/app"), Ready, "/app");
    }

    [Fact]
    public void FullScreenHidesTheBarsAndComesBack()
    {
        Open();
        var bounds = window.Bounds; var full = Window.GetMethod("SetFullScreen", BindingFlags.NonPublic | BindingFlags.Instance);
        full.Invoke(window, new object[] { true });
        Assert.Equal(FormBorderStyle.None, window.FormBorderStyle); Assert.False(Status.Visible);
        full.Invoke(window, new object[] { false });
        // Leaving full screen must restore the exact earlier bounds and show the status label
        // again.
        Assert.Equal(bounds, window.Bounds); Assert.True(Status.Visible);
    }
}
