/*
 * A WPF window hosts a WebView2 control that shows a local web page and saves images the page
 * sends back. Once the window loads, Init gives the browser its own data folder and maps a virtual
 * host name onto the "web" folder beside the executable. It also wires handlers and then
 * navigates. Page messages go to OnMsg, which decodes a data URL and writes the bytes where the
 * user picks in a save dialog.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FrameFinderApp;

internal static class Program
{
    /// <summary>
    /// WPF needs its UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main() => new Application().Run(new Win());
}

internal sealed class Win : Window
{
    private readonly WebView2 wv = new();

    public Win()
    {
        Title = "Frame Finder  v1.0.2";
        Width = 1360; Height = 860; MinWidth = 900; MinHeight = 600;
        Background = new SolidColorBrush(Color.FromRgb(31, 19, 62));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // If the icon resource cannot be loaded, the window keeps its default icon.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/icon.ico")); } catch { }

        Content = wv;
        // The lambda cannot observe failures, so Init catches everything itself.
        Loaded += async (_, _) => await Init();
    }

    private async System.Threading.Tasks.Task Init()
    {
        try
        {
            string data = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Frame Finder", "WebView");
            // A null browser folder selects the installed runtime; the profile persists under
            // local application data.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await wv.EnsureCoreWebView2Async(env);

            string web = System.IO.Path.Combine(AppContext.BaseDirectory, "web");
            // Requests to this host name are served from files in the web folder.
            wv.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "framefinder.local", web, CoreWebView2HostResourceAccessKind.Allow);

            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;

            wv.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own window; the
                // system opens the link instead, and launch errors are ignored.
                e.Handled = true;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch { }
            };
            wv.CoreWebView2.WebMessageReceived += OnMsg;
            wv.CoreWebView2.PermissionRequested += (s, e) =>
            {
                // Only camera requests are granted; other kinds keep their default state.
                if (e.PermissionKind == CoreWebView2PermissionKind.Camera)
                    e.State = CoreWebView2PermissionState.Allow;
            };

            // Navigation comes last so the mapping and handlers already apply to the first load.
            wv.Source = new Uri("https://framefinder.local/index.html");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Frame Finder needs the Microsoft Edge WebView2 Runtime.\n" +
                "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start Frame Finder again.\n\n" + ex.Message,
                "Frame Finder", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    private void OnMsg(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebMessageAsJson may be a JSON *string* containing JSON; deserialize it first.
            string json = e.WebMessageAsJson;
            // A string posted by the page arrives JSON-quoted and is unwrapped once; a posted
            // object arrives as plain JSON.
            using var doc = System.Text.Json.JsonDocument.Parse(
                json != null && json.Length > 0 && json.StartsWith("\"")
                    ? System.Text.Json.JsonSerializer.Deserialize<string>(json)!
                    : e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing property throws and ends up in the catch below.
            if (root.GetProperty("t").GetString() != "save") return;
            string name = root.GetProperty("name").GetString() ?? "framefinder-look.jpg";
            string dataUrl = root.GetProperty("data").GetString() ?? "";
            int comma = dataUrl.IndexOf(',');
            // For "data:image/jpeg;base64,QUJD" only "QUJD" is decoded; with no comma, IndexOf
            // gives -1 and the whole string is decoded.
            byte[] bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            // "look.JPG" gives "jpg", so the filter reads "JPG file|*.jpg".
            var ext = System.IO.Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = name,
                Filter = $"{ext.ToUpper()} file|*.{ext}|All files|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };
            // ShowDialog returns a nullable bool; only true writes, replacing any existing file.
            if (dlg.ShowDialog(this) == true)
                System.IO.File.WriteAllBytes(dlg.FileName, bytes);
        }
        catch (Exception ex) { MessageBox.Show("Could not save: " + ex.Message, "Frame Finder"); }
    }
}
