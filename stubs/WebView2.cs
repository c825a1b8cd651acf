/*
 * STAND-IN for the Microsoft.Web.WebView2 package on hosts other than Windows, where the browser
 * engine does not run. Only the members the project calls are here. No page is shown: this is the
 * page's channel instead. Each line on standard input is one message the page posted, raised as
 * WebMessageReceived on the UI thread; each message posted to the page is one line on standard
 * output. PrintToPdfAsync writes a blank PDF of the settings' page size.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void OnPageMessage(string json)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view) { _view = view; }

        public CoreWebView2Environment Environment { get; } = new();

        /// <summary>The page "loads": from now on standard input carries its messages.</summary>
        public void Navigate(string uri)
        {
            new Thread(() =>
            {
                string? line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string message = line;
                    if (message.Trim().Length > 0) _view.BeginInvoke(new Action(() => _view.OnPageMessage(message)));
                }
            }) { IsBackground = true, Name = "page channel" }.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        /// <summary>Writes a one-page blank PDF of the page size (inches) and answers false when
        /// the file cannot be written.</summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
        {
            double width = printSettings.PageWidth * 72, height = printSettings.PageHeight * 72;
            if (printSettings.Orientation == CoreWebView2PrintOrientation.Landscape) (width, height) = (height, width);
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] >>", width, height),
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                offsets[i] = pdf.Length;
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            try { File.WriteAllText(resultFilePath, pdf.ToString(), Encoding.ASCII); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return Task.FromResult(false); }
            return Task.FromResult(true);
        }
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; }
    }

    public enum CoreWebView2PrintOrientation { Portrait, Landscape }

    public class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }
}
