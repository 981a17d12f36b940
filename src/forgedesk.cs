using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

class App : Form
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly int ShowMsg = Native.RegisterWindowMessage("MeltaVo.ForgeDeskFree.Show");
    static readonly string Exe = Application.ExecutablePath;
    readonly NotifyIcon tray = new NotifyIcon();
    readonly Timer timer = new Timer();
    readonly int taskbarMsg = Native.RegisterWindowMessage("TaskbarCreated");
    readonly MenuItem toggle, auto;
    Keys key = Store.LoadKey();
    Board board;

    public App()
    {
        ShowInTaskbar = false;
        toggle = new MenuItem(string.Empty, (a, b) => Toggle());
        auto = new MenuItem("Start with Windows", (a, b) => SetAuto(!auto.Checked));
        using (RegistryKey r = Registry.CurrentUser.OpenSubKey(RunKey)) auto.Checked = r != null && r.GetValue("ForgeDeskFree") != null;
        tray.ContextMenu = new ContextMenu(new MenuItem[] {
            toggle, new MenuItem("Change shortcut", (a, b) => PickKey()), auto, new MenuItem("-"), new MenuItem("Quit", (a, b) => Quit()) });
        tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
        tray.Visible = true;
        // The installer puts a new copy of the file next to this one while the app is still running, so swap it in for itself
        timer.Interval = 1000;
        timer.Tick += (a, b) => { if (SwapInUpdate()) return; if (board != null) board.CheckCovered(); };
        CreateHandle();
        if (!Register(key)) Balloon(KeyName(key) + " is taken by another app. Right-click this icon to pick a different shortcut.");
        Labels();
        TurnOn();
    }

    public static string KeyName(Keys k)
    {
        string shortcut = string.Empty;
        if ((k & Keys.Control) != 0) shortcut += "Ctrl+";
        if ((k & Keys.Alt) != 0) shortcut += "Alt+";
        if ((k & Keys.Shift) != 0) shortcut += "Shift+";
        string name = (k & Keys.KeyCode).ToString();
        if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1])) name = name.Substring(1);
        return shortcut + name;
    }
    protected override void SetVisibleCore(bool v) { base.SetVisibleCore(false); }

    bool Register(Keys k)
    {
        uint m = Native.MOD_NOREPEAT;
        if ((k & Keys.Alt) != 0) m |= Native.MOD_ALT;
        if ((k & Keys.Control) != 0) m |= Native.MOD_CONTROL;
        if ((k & Keys.Shift) != 0) m |= Native.MOD_SHIFT;
        return Native.RegisterHotKey(Handle, 1, m, (uint)(k & Keys.KeyCode));
    }

    // The shortcut gets put right back if another app already has it, so you never end up with no key to press
    void PickKey()
    {
        Native.UnregisterHotKey(Handle, 1);
        Keys before = key;
        using (KeyPicker p = new KeyPicker(key))
        {
            if (p.ShowDialog() == DialogResult.OK) key = p.Picked;
        }
        if (!Register(key))
        {
            Balloon(KeyName(key) + " is taken by another app, so the shortcut didn't change.");
            key = before;
            Register(key);
        }
        else if (key != before)
        {
            Store.SaveKey(key);
            if (board != null) { TurnOff(); TurnOn(); }
        }
        Labels();
    }
    void Labels()
    {
        toggle.Text = (board != null ? "Turn off" : "Turn on") + "  (" + KeyName(key) + ")";
        tray.Text = "Forge Desk: " + (board != null ? "on" : "off") + "  (" + KeyName(key) + ")";
    }
    void Balloon(string t) { tray.ShowBalloonTip(6000, "Forge Desk", t, ToolTipIcon.Info); }

    void CallUp()
    {
        if (board == null) TurnOn(); else board.Lift();
    }
    void Toggle()
    {
        if (board != null) TurnOff(); else TurnOn();
    }
    async void TurnOn()
    {
        Board started = board = new Board(KeyName(key));
        started.Show();
        started.Lift();
        timer.Start();
        Labels();
        try
        {
            await started.StartAsync();
        }
        catch (Exception e)
        {
            if (board != started) return;   // turned off before it finished
            Log.Line("ERROR starting board: " + e);
            TurnOff();
            string what = e is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                ? "Windows is missing the Microsoft Edge WebView2 Runtime. Install it from Microsoft, then turn Forge Desk on again."
                : "Forge Desk couldn't start.\n\n" + e.Message;
            MessageBox.Show(what, "Forge Desk");
        }
    }
    void TurnOff()
    {
        timer.Stop();
        Board b = board; board = null;
        if (b != null) b.Dispose();
        Labels();
    }

    // The update page drops a new copy of the app next to this one. Put it in place for itself and start the new one.
    bool SwapInUpdate()
    {
        string pending = Path.Combine(Path.GetDirectoryName(Exe), "update", "ForgeDeskFree.exe");
        string spare = Exe + ".old";
        // The page saves the file slower than it reports it done, so don't pick it up the instant it appears
        if (!File.Exists(pending) || DateTime.UtcNow - File.GetLastWriteTimeUtc(pending) < TimeSpan.FromSeconds(5)) return false;
        if (board != null && Native.GetForegroundWindow() == board.Handle) return false;   // the page that just handed this over is still open
        bool swapped = false;
        try
        {
            File.Delete(spare);   // left over from an update before
            File.Move(Exe, spare);
            swapped = true;
            File.Move(pending, Exe);
            Process.Start(Exe, "/updated");
            Quit();
            return true;
        }
        catch (Exception)
        {
            // Windows can allow the rename before it allows the copy-over, in which case put the old file back before trying again
            try { if (swapped && !File.Exists(Exe)) File.Move(spare, Exe); } catch (IOException) { }
            return false;
        }
    }

    void SetAuto(bool on)
    {
        using (RegistryKey r = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (on) r.SetValue("ForgeDeskFree", "\"" + Application.ExecutablePath + "\"");
            else r.DeleteValue("ForgeDeskFree", false);
        }
        auto.Checked = on;
    }
    void Quit()
    {
        Log.Line("quit");
        TurnOff();
        tray.Visible = false;
        Native.UnregisterHotKey(Handle, 1);
        Application.Exit();
    }
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_HOTKEY) Toggle();
        else if (ShowMsg != 0 && m.Msg == ShowMsg) CallUp();   // another copy was opened, so bring this one up
        else if (taskbarMsg != 0 && m.Msg == taskbarMsg && board != null) { TurnOff(); TurnOn(); }   // Explorer restarted - rebuild it
        base.WndProc(ref m);
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Show an error window if something still goes wrong instead of closing with nothing to read
        AppDomain.CurrentDomain.UnhandledException += (o, e) => Log.Crash(e.ExceptionObject);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (o, e) => Log.Crash(e.Exception);
        Log.Line("--- opened from " + Application.ExecutablePath + " " + string.Join(" ", args));

        // Anything missing from next to this file means it's being run from somewhere it doesn't belong.
        // Say what to do instead rather than letting it fail with whatever the next thing it tries happens to say,
        // so check for all four up front and name the right one.
        string here = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string need in new string[] { "board.html", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            if (!File.Exists(Path.Combine(here, need)))
            {
                Log.Line("missing " + need);
                MessageBox.Show("This copy of Forge Desk is missing " + need + ".\n\nOpen the one in Documents\\Forge Desk Free\\App instead. If you want it on your desktop, make a shortcut to it; don't move or copy the file.", "Forge Desk");
                return;
            }
        try { Start(args); }
        catch (Exception fatal) { Log.Crash(fatal); }
    }

    // Full path of another copy that's running already, if it can be worked out
    static string RunningPath()
    {
        int self = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName("ForgeDeskFree"))
        {
            if (p.Id == self) continue;
            try { return p.MainModule.FileName; } catch (Exception) { return "unknown"; }   // no permission to see which one
        }
        return null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Start(string[] args)
    {
        bool first;
        using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "MeltaVo.ForgeDeskFree", out first))
        {
        if (!first)
        {
            // When the app updates itself the old copy is still shutting down, so give it a moment instead of stopping
            if (args.Length == 0 || args[0] != "/updated")
            {
                // A second copy can be running from a different place and still share this mutex - tell from which one
                // before asking to be brought forward
                string other = RunningPath();
                Log.Line("already running: " + other);
                if (other != null && other != "unknown" && !string.Equals(other, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("An older copy of Forge Desk is still running from:\n" + other + "\n\nRight-click its icon by the clock, choose Quit, then open this one again.", "Forge Desk");
                    return;
                }
                // Bring the running copy forward and let this copy go rather than running the same thing twice.
                // Windows only lets a process bring its window forward if it has been allowed to, so allow it here
                Native.AllowSetForegroundWindow(-1);
                Native.PostMessage(new IntPtr(0xFFFF), ShowMsg, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            try { if (!mutex.WaitOne(15000)) return; }
            catch (System.Threading.AbandonedMutexException) { }
        }
        // An update left the old copy set aside; remove it
        try { File.Delete(Application.ExecutablePath + ".old"); } catch (Exception) { }

        Native.SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.Run(new App());
        Log.Line("closed normally");
        }
    }
}

// Writes down why it stopped, for when a double-click does nothing and there's nowhere else to put the answer - and stays quiet
// after the first problem so one bad launch can't put up a stack of windows
static class Log
{
    static readonly string Where = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Forge Desk Free", "log.txt");
    public static void Line(string s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Where));
            if (File.Exists(Where) && new FileInfo(Where).Length > 60000) File.Delete(Where);
            File.AppendAllText(Where, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") + s + Environment.NewLine);
        }
        catch (Exception) { }
    }
    static bool shown;
    public static void Crash(object x)
    {
        Line("ERROR " + x);
        if (shown) return; shown = true;
        Exception ex = x as Exception;
        MessageBox.Show("Forge Desk hit a problem:\n\n" + (ex != null ? ex.Message : "" + x) + "\n\nDetails were saved to Documents\\Forge Desk Free\\log.txt.", "Forge Desk");
    }
}

// A printer: its model, how it's reached and what sign-in it wants.
class PrinterInfo
{
    public string Model = "P1P", Address = string.Empty, Code = string.Empty, Serial = string.Empty;

    public static PrinterInfo Of(string model) { return new PrinterInfo { Model = model }; }

    // The models with a fixed way of being reached. Anything else is treated as a Bambu.
    public static bool IsK1(string m) { return m.StartsWith("K1", StringComparison.Ordinal) || m.StartsWith("K2", StringComparison.Ordinal) || m == "Ender 3 V3"; }
    public static bool IsKlipper(string m) { return m == "Neptune 4 Max" || m == "Elegoo Neptune" || m == "SV06 Ace" || m == "Sovol" || m == "Ender 3" || m == "Anycubic Kobra"; }
    public static bool IsBambu(string m) { return !IsK1(m) && !IsKlipper(m); }

    public bool Ready { get { return Address.Length > 0 && (Code.Length > 0 || !IsBambu(Model)); } }

    // What the dropdown offers
    public static readonly string[] Models = { "P1P", "P1S", "P2S", "X1C", "X1E", "X2D", "H2S", "H2D", "H2D Pro", "H2C", "H3C", "A1", "A1 mini", "A2L",
        "Neptune 4 Max", "Elegoo Neptune", "SV06 Ace", "Sovol", "K1", "K1C", "K1 SE", "K1 Max", "K2", "K2 Pro", "K2 Plus", "Ender 3", "Ender 3 V3", "Anycubic Kobra" };
}

// Up to eight, kept in one file encrypted for the current user.
static class PrinterStore
{
    static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForgeDeskFree", "printers.bin"); } }
    public const int Max = 8;

    public static List<PrinterInfo> Load()
    {
        List<PrinterInfo> all = new List<PrinterInfo>();
        try
        {
            if (File.Exists(FilePath))
                foreach (string line in Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)).Split('\n'))
                {
                    string[] f = line.Split('\t');
                    if (f.Length < 4 || all.Count >= Max) continue;
                    all.Add(new PrinterInfo { Model = f[0], Address = f[1], Code = f[2], Serial = f[3] });
                }
        }
        catch (Exception) { }
        return all;
    }
    public static void Save(List<PrinterInfo> all)
    {
        StringBuilder b = new StringBuilder("v3\n");
        foreach (PrinterInfo p in all) b.Append(p.Model).Append('\t').Append(p.Address).Append('\t').Append(p.Code).Append('\t').Append(p.Serial).Append('\n');
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(b.ToString()), null, DataProtectionScope.CurrentUser));
    }
}
