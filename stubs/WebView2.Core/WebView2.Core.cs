// Stand-in for the WebView2 browser control's Core assembly, built on Linux only (the real one is a renderer that needs Windows).
// It does the host's part plainly: each message posted to the page is written to standard output, one line each, and each line
// read from standard input arrives as a web message from the page. Only the members Board calls.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        static CoreWebView2 current;   // the page standard input speaks for: the newest one still open
        static Thread reader;
        readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal CoreWebView2()
        {
            current = this;
            if (reader != null) return;
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        static void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                CoreWebView2 to = current;
                string json = line;
                if (to != null) to.ui.Post(x => { if (to.WebMessageReceived != null) to.WebMessageReceived(to, new CoreWebView2WebMessageReceivedEventArgs(json)); }, null);
            }
        }

        internal void Close() { if (current == this) current = null; }

        public void Navigate(string uri)
        {
            ui.Post(x => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs()); }, null);
        }

        public void PostWebMessageAsJson(string json)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }
}
