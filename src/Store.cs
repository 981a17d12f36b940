/*
 * Keeps the global shortcut as a Keys value written as a decimal integer in a per-user text file,
 * and offers a dialog that captures a new combination. LoadKey falls back to Ctrl+Alt+F when the
 * file is missing, unreadable or not a number, or holds modifiers with no main key. KeyPicker's
 * Picked starts as the current shortcut and changes only when a key is pressed together with a
 * modifier.
 */
using System;
using System.IO;
using System.Windows.Forms;

// The shortcut, kept for the current user beside printers.bin
static class Store
{
    static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForgeDeskFree", "key.txt"); } }

    public static Keys LoadKey()
    {
        int k;
        // Masking with Keys.KeyCode drops the modifier bits, so a stored Ctrl+Alt with no main key
        // counts as invalid.
        try { if (int.TryParse(File.ReadAllText(FilePath), out k) && ((Keys)k & Keys.KeyCode) != Keys.None) return (Keys)k; }
        catch (Exception) { }
        return Keys.Control | Keys.Alt | Keys.F;
    }

    public static void SaveKey(Keys k)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Written as the plain integer so LoadKey's int.TryParse reads it back unchanged.
        File.WriteAllText(FilePath, ((int)k).ToString());
    }
}

// Asks for a new shortcut: the next key pressed together with Ctrl, Alt or Shift
class KeyPicker : Form
{
    readonly Label shown = new Label();
    public Keys Picked { get; private set; }

    public KeyPicker(Keys current)
    {
        Picked = current;
        Text = "Forge Desk shortcut";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(320, 110);
        KeyPreview = true;
        shown.SetBounds(12, 12, 296, 50);
        shown.Text = "Now: " + App.KeyName(current) + "\nPress the new shortcut, with Ctrl, Alt or Shift.";
        Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK }, cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        ok.SetBounds(152, 72, 75, 26);
        cancel.SetBounds(233, 72, 75, 26);
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { shown, ok, cancel });
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        Keys code = e.KeyCode;
        // Skips bare keys and the modifier keys themselves, so holding Ctrl, then Alt, then
        // pressing F ends as Ctrl+Alt+F, not Ctrl+Alt.
        if (e.Modifiers == Keys.None || code == Keys.ControlKey || code == Keys.Menu || code == Keys.ShiftKey) return;
        Picked = e.KeyData;
        shown.Text = "New: " + App.KeyName(Picked) + "\nPress OK to use it.";
        // Stops the chosen key from also acting on the focused button.
        e.SuppressKeyPress = true;
    }
}
