/*
 * Stand-in of the host's window classes: the palette set as a real WinForms window holding the
 * added panes, the host's colour dialog as a real WinForms dialog (typed at the command line in the
 * host's console program), and the main window handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.StandIn;
using Color = Autodesk.AutoCAD.Colors.Color;
using ColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;

namespace Autodesk.AutoCAD.Windows
{
    public enum DockSides { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

    [Flags]
    public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, Snappable = 32 }

    public class Window
    {
        public IntPtr Handle { get { return IntPtr.Zero; } }
    }

    /// <summary>A tool window holding each added control on a tab of its own (one fills the window).</summary>
    public class PaletteSet
    {
        readonly Form _form;
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

        public PaletteSet(string name, Guid id)
        {
            Name = name; Id = id;
            _form = new Form { Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(300, 600) };
            _form.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _form.Hide(); } };
        }

        public string Name { get; set; }
        public Guid Id { get; private set; }
        public PaletteSetStyles Style { get; set; }
        public DockSides Dock { get; set; }
        public bool KeepFocus { get; set; }
        public int Count { get { return _tabs.TabCount + (_single != null ? 1 : 0); } }
        public Size Size { get { return _form.Size; } set { _form.Size = value; } }
        public Size MinimumSize { get { return _form.MinimumSize; } set { _form.MinimumSize = value; } }
        public bool Visible { get { return _form.Visible; } set { _form.Visible = value; if (value) Application.DoEvents(); } }
        /// <summary>The window itself, for the host and tests to look at.</summary>
        public Form Window { get { return _form; } }

        Control _single;
        public object Add(string name, Control control)
        {
            if (_single == null && _tabs.TabCount == 0) { _single = control; control.Dock = DockStyle.Fill; _form.Controls.Add(control); return control; }
            if (_single != null)
            {
                _form.Controls.Remove(_single);
                var first = new TabPage(Name); first.Controls.Add(_single); _tabs.TabPages.Add(first); _single = null;
                _form.Controls.Add(_tabs);
            }
            var page = new TabPage(name); control.Dock = DockStyle.Fill; page.Controls.Add(control); _tabs.TabPages.Add(page);
            return page;
        }
    }

    /// <summary>The host's colour picker: a colour index (1-255), BYLAYER, BYBLOCK or R,G,B.</summary>
    public class ColorDialog
    {
        public ColorDialog() { Color = Color.FromColorIndex(ColorMethod.ByAci, 7); }
        public Color Color { get; set; }
        public bool IncludeByBlockByLayerButtons { get; set; } = true;
        /// <summary>The dialog while it is shown, so a test can answer it.</summary>
        public static Form Open { get; private set; }

        public DialogResult ShowDialog()
        {
            // In the host's console program (typed lines come from a Reader) the colour is typed
            // at the command line: Enter keeps the colour shown, ESC cancels.
            if (Session.Reader != null) return Typed();
            using (var f = new Form { Text = "Select Color", FormBorderStyle = FormBorderStyle.FixedDialog, Size = new Size(320, 140), StartPosition = FormStartPosition.CenterScreen })
            {
                var box = new TextBox { Name = "value", Text = Color.ColorNameForDisplay, Location = new Point(10, 10), Width = 280 };
                var ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(120, 50) };
                var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(205, 50) };
                f.Controls.AddRange(new Control[] { box, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                Open = f;
                DialogResult r;
                try { r = f.ShowDialog(); } finally { Open = null; }
                if (r != DialogResult.OK) return r;
                Color c = Parse(box.Text);
                if (c == null) return DialogResult.Cancel;
                Color = c;
                return r;
            }
        }

        DialogResult Typed()
        {
            for (;;)
            {
                Session.Write("\nSelect Color [1-255/BYLAYER/BYBLOCK/R,G,B] <" + Color.ColorNameForDisplay + ">: ");
                string s = (Session.NextInput() ?? "ESC").Trim();
                if (s.Equals("ESC", StringComparison.OrdinalIgnoreCase)) { Session.Write("*Cancel*\n"); return DialogResult.Cancel; }
                Color c = s.Length == 0 ? Color : Parse(s);
                if (c != null) { Color = c; return DialogResult.OK; }
                Session.Write("Invalid input.\n");
            }
        }

        static Color Parse(string s)
        {
            s = (s ?? "").Trim();
            if (s.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (s.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            short i;
            if (short.TryParse(s, out i) && i >= 1 && i <= 255) return Color.FromColorIndex(ColorMethod.ByAci, i);
            string[] p = s.Split(',');
            byte r, g, b;
            if (p.Length == 3 && byte.TryParse(p[0], out r) && byte.TryParse(p[1], out g) && byte.TryParse(p[2], out b)) return Color.FromRgb(r, g, b);
            return null;
        }
    }
}
