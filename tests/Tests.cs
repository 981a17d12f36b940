/*
 * Runs printer-link and board tests against a Python fake printer process, which the class fixture
 * starts once for Tests and kills afterwards. Watch builds a PrinterLink whose messages go into a
 * blocking queue. It reads them until one passes the test, or until 45 seconds go by with none
 * arriving, and then stops the link. The checks match substrings of the JSON, so they rely on the
 * exact spelling the links write, such as "pct":0 with its trailing comma.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts stubs/fakeprinter.py with every port moved up by 10000, so a running program is not disturbed
public class FakePrinters : IDisposable
{
    public const int Offset = 10000;
    readonly Process fake;

    public FakePrinters()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "fakeprinter.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        fake = Process.Start(new ProcessStartInfo("python3", "stubs/fakeprinter.py --offset " + Offset)
            { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
        fake.StandardOutput.ReadLine();   // it says so once every printer listens
    }

    public void Dispose() { fake.Kill(); }
}

public class Tests : IClassFixture<FakePrinters>
{
    const string Serial = "01P00A000000001", Code = "12345678";

    // The first status the link sends that passes the test, or the last one seen when none does in time
    static string Watch(PrinterInfo info, Func<string, bool> wanted, int port = 8883 + FakePrinters.Offset, int webPort = 0)
    {
        BlockingCollection<string> said = new BlockingCollection<string>();
        PrinterLink link = new PrinterLink(0, info.Model, info, said.Add, port, webPort);
        string last = null, one;
        try
        {
            // TryTake waits up to 45 seconds for each message, so the wait restarts with every
            // status; last keeps the latest, so a failing assertion shows what was seen.
            while (said.TryTake(out one, 45000)) { last = one; if (wanted(one)) break; }
        }
        finally { link.Stop(); }
        return last;
    }

    [Theory]
    [InlineData("P1S", Code, Serial, 0)]                               // Bambu, MQTT over TLS
    [InlineData("Sovol", "", "", 7125 + FakePrinters.Offset)]          // Moonraker
    [InlineData("Ender 3", Code, "", 5000 + FakePrinters.Offset)]      // OctoPrint
    [InlineData("K1", "", "", 9999 + FakePrinters.Offset)]             // Creality
    public void EachKindOfPrinterShowsItsPrintGoing(string model, string code, string serial, int webPort)
    {
        PrinterInfo info = new PrinterInfo { Model = model, Address = "127.0.0.1", Code = code, Serial = serial };
        // Excluding "pct":0 makes the test wait past the first RUNNING report until the progress
        // has moved.
        string last = Watch(info, s => s.Contains("\"state\":\"RUNNING\"") && !s.Contains("\"pct\":0,"), webPort: webPort);
        Assert.Contains("\"state\":\"RUNNING\"", last);
        Assert.Contains("\"job\":\"cube\"", last);
        Assert.DoesNotContain("\"pct\":0,", last);
    }

    [Theory]
    [InlineData("X1C", "87654321", Serial, "Wrong code", 0)]
    [InlineData("Ender 3", "87654321", "", "Wrong code", 5000 + FakePrinters.Offset)]
    [InlineData("X1C", Code, "01P00A000000999", "Wrong serial", 0)]
    public void AWrongSettingIsNamed(string model, string code, string serial, string why, int webPort)
    {
        PrinterInfo info = new PrinterInfo { Model = model, Address = "127.0.0.1", Code = code, Serial = serial };
        Assert.Contains("\"why\":\"" + why + "\"", Watch(info, s => s.Contains("OFFLINE"), webPort: webPort));
    }

    [Fact]
    public void NothingListeningIsOffline()
    {
        PrinterInfo info = new PrinterInfo { Model = "A1", Address = "127.0.0.1", Code = Code, Serial = Serial };
        // Passes a port other than Watch's default and expects the link to give Offline as its
        // reason.
        Assert.Contains("\"why\":\"Offline\"", Watch(info, s => s.Contains("OFFLINE"), 8884 + FakePrinters.Offset));
    }

    [Fact]
    public void ShortcutNamesReadAsTyped()
    {
        Assert.Equal("Ctrl+Alt+5", App.KeyName(Keys.Control | Keys.Alt | Keys.D5));
        Assert.Equal("Ctrl+Shift+F", App.KeyName(Keys.Control | Keys.Shift | Keys.F));
    }

    [Fact]
    public async System.Threading.Tasks.Task BoardSavesTheEditedListAndLinksItsPrinters()
    {
        PrinterStore.Save(new System.Collections.Generic.List<PrinterInfo> { PrinterInfo.Of("K1") });
        using (Board board = new Board("Ctrl+Alt+F"))
        {
            await board.StartAsync();
            // Polls up to 100 times, 50 ms apart (about 5 seconds), for Restart to have linked the
            // one saved K1.
            for (int i = 0; i < 100 && board.links.Count == 0; i++) Thread.Sleep(50);   // the page has loaded
            string one = "{\"Model\":\"P1S\",\"Address\":\"\",\"Code\":\"1\",\"Serial\":\"S\"}", ten = one;
            for (int i = 1; i < 10; i++) ten += "," + one;
            // Take keeps at most PrinterStore.Max of the ten entries, saves them and restarts, so
            // both the store and the links end at that count.
            board.Take("{\"save\":[" + ten + "]}");
            Assert.Equal(PrinterStore.Max, PrinterStore.Load().Count);
            Assert.Equal("S", PrinterStore.Load()[7].Serial);
            Assert.Equal(PrinterStore.Max, board.links.Count);
        }
    }
}
