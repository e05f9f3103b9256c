// Stand-in for the WinForms WebView2 control (Microsoft.Web.WebView2.WinForms) under Mono.
// It renders nothing; its CoreWebView2 plays the page through standard input and output (Core.cs).
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            // Input lines reach the view through this control's UI thread, so it needs a handle.
            if (!IsHandleCreated) CreateHandle();
            CoreWebView2 = new CoreWebView2(this, environment);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
