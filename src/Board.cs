using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

// The board: board.html in a WebView2, with a card for each printer that its PrinterLink keeps up to date
class Board : Form
{
    readonly WebView2 web = new WebView2();
    readonly string keyName;
    internal readonly List<PrinterLink> links = new List<PrinterLink>();

    public Board(string keyName)
    {
        this.keyName = keyName;
        Text = "Forge Desk  (" + keyName + ")";
        ShowInTaskbar = false;
        ControlBox = false;   // it closes with the shortcut or the tray icon
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(980, 620);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
    }

    public async Task StartAsync()
    {
        await web.EnsureCoreWebView2Async();
        web.CoreWebView2.WebMessageReceived += (o, e) => Take(e.WebMessageAsJson);
        web.CoreWebView2.NavigationCompleted += (o, e) => Restart();
        web.CoreWebView2.Navigate(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "board.html")).AbsoluteUri);
    }

    // Once the page is there: tell it the models, the saved printers and the shortcut, then link each printer afresh
    void Restart()
    {
        StopLinks();
        List<PrinterInfo> all = PrinterStore.Load();
        Dictionary<string, object> setup = new Dictionary<string, object>();
        setup["models"] = PrinterInfo.Models; setup["printers"] = all; setup["key"] = keyName; setup["max"] = PrinterStore.Max;
        web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "setup", setup } }));
        for (int i = 0; i < all.Count; i++) links.Add(new PrinterLink(i, all[i].Model, all[i], Say));
    }

    // The links talk from their own threads; the page is spoken to from this one
    void Say(string json)
    {
        try { BeginInvoke((Action)(() => { if (!IsDisposed) web.CoreWebView2.PostWebMessageAsJson(json); })); }
        catch (InvalidOperationException) { }   // closed, or not shown yet
    }

    // The page's setup form sends the whole edited list: {"save":[{"Model":..,"Address":..,"Code":..,"Serial":..}, ..]}
    internal void Take(string json)
    {
        List<PrinterInfo> all;
        if (!new JavaScriptSerializer().Deserialize<Dictionary<string, List<PrinterInfo>>>(json).TryGetValue("save", out all)) return;
        PrinterStore.Save(all.GetRange(0, Math.Min(all.Count, PrinterStore.Max)));
        Restart();
    }

    void StopLinks()
    {
        foreach (PrinterLink l in links) l.Stop();
        links.Clear();
    }

    public void Lift()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        web.Focus();
    }

    // Another window went over it: put it back on top without taking the focus
    public void CheckCovered()
    {
        if (ActiveForm == this) return;
        TopMost = false;
        TopMost = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) StopLinks();
        base.Dispose(disposing);
    }
}
