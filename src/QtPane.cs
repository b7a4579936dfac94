/*
 * Hosts a native toolbox window inside a WinForms control and keeps it sized, themed and aware of
 * focus. When the handle is created, the pane samples the host colour, attaches the toolbox with
 * that colour and starts a 400 ms timer. Each tick re-checks the host colour, reloading the
 * toolbox theme when it changes, and checks whether keyboard focus sits inside the toolbox,
 * reporting any change through KeepFocusHook. Size changes stretch the child window over the
 * client area, and when the handle is destroyed the timer stops before the toolbox is detached.
 * Toolbox clicks arrive in OnClick, which gives focus back and sends the command text to the
 * active drawing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Acute.Panel
{
    // 嵌到调色板里的托管壳。
    // 它自己是个 WinForms 控件, 在 HandleCreated 里用 QtToolbox.Attach 把一整块 Qt 工具箱
    // 嵌进自己, 并把控件大小一直同步给那块 Qt。
    internal sealed class QtPane : UserControl
    {
        /// <summary>
        /// Holding the callback in a field keeps the same delegate instance reachable for as long
        /// as the pane exists, because that instance is handed to native code in Attach.
        /// </summary>
        private readonly QtToolbox.ClickFn _click;

        [DllImport("user32.dll", EntryPoint = "MoveWindow")]
        private static extern bool MoveWindow(IntPtr h, int x, int y, int w, int hh, bool repaint);

        public Color LastSampled { get { return _skin; } }

        public bool IsDark
        {
            // This is weighted luminance 0.299/0.587/0.114 in integer form. For example,
            // RGB(40,40,40) gives 40000/1000 = 40, which is below 128, so the theme counts as
            // dark. An empty colour means nothing has been sampled yet, and it counts as light.
            get { return !_skin.IsEmpty && (_skin.R * 299 + _skin.G * 587 + _skin.B * 114) / 1000 < 128; }
        }

        private IntPtr _child = IntPtr.Zero;
        private Color _skin = Color.Empty;
        private readonly Timer _watch = new Timer { Interval = 400 };

        public QtPane()
        {
            _click = OnClick;
            Dock = DockStyle.Fill;
            // Opaque painting done entirely in WM_PAINT stops WinForms from erasing the background
            // underneath the embedded child window.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
            // 调色板的背景会中途换皮, 换皮之后要把整颗工具箱换个底色重画一遍。
            _watch.Tick += (s, e) => CheckSkin();
            // 跟踪焦点是否还在这一块工具箱上。
            _watch.Tick += (s, e) => CheckFocus();
        }

        // 宿主(调色板正文)真正的底色。沿父链往上找第一个颜色不是默认灰的控件。
        private Color HostColor()
        {
            for (Control c = this; c != null; c = c.Parent)
            {
                // Transparent colours are skipped so the walk keeps climbing until it reaches a
                // parent that actually paints.
                if (c.BackColor.A == 0) continue;
                if (c.BackColor.ToArgb() == Control.DefaultBackColor.ToArgb()) continue;   // 默认灰是"没人设过", 不算宿主色
                return c.BackColor;
            }
            return Color.Empty;
        }

        // 宿主底色变了就记下来, 工具箱挂着的话让它换主题。
        private void CheckSkin()
        {
            var c = HostColor();
            // ARGB integers are compared because Color equality also compares names, so a named
            // colour and the same numeric colour would otherwise look different.
            if (c.IsEmpty || c.ToArgb() == _skin.ToArgb()) return;
            _skin = c;
            if (_child != IntPtr.Zero)
                try { QtToolbox.Reload(QtToolbox.Spec(_skin)); } catch { /* Qt 没这条路 */ }
        }

        // 焦点是否在工具箱窗口或它的子窗口上。
        [DllImport("user32.dll", EntryPoint = "GetFocus")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll", EntryPoint = "IsChild")]
        private static extern bool IsChild(IntPtr parent, IntPtr child);

        private bool _keep;

        private void CheckFocus()
        {
            bool on = false;
            try
            {
                var f = GetFocus();
                // Focus may sit on any nested window of the toolbox, so IsChild is checked as well
                // as direct equality.
                on = f != IntPtr.Zero && _child != IntPtr.Zero && (f == _child || IsChild(_child, f));
            }
            catch { /* 读不到焦点就保持上一次 */ }
            // The hook fires only when the state changes, so the palette's KeepFocus is not reset
            // on every tick.
            if (on == _keep) return;
            _keep = on;
            if (KeepFocusHook != null)
                try { KeepFocusHook(on); } catch { /* 调色板可能正在销毁 */ }
        }

        public Action<bool> KeepFocusHook;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The colour is sampled before Attach so the toolbox is built with the host theme from
            // the start, and CheckSkin later reacts only to differences from this value.
            _skin = HostColor();
            try { _child = QtToolbox.Attach(Handle, QtToolbox.Spec(_skin), _click); }
            catch { _child = IntPtr.Zero; }   // 没挂上就空着, 不影响本体命令
            LayoutChild();
            _watch.Start();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The timer stops first so that no tick reaches Reload or the focus check after the
            // child window is gone.
            _watch.Stop();
            if (_child != IntPtr.Zero)
                try { QtToolbox.Detach(); } catch { }
            _child = IntPtr.Zero;
            base.OnHandleDestroyed(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutChild();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            CheckSkin();
        }

        private void LayoutChild()
        {
            if (_child == IntPtr.Zero) return;
            var s = ClientSize;
            // A zero-sized client area is skipped, and the next OnSizeChanged lays the child out
            // once the area has a real size.
            if (s.Width > 0 && s.Height > 0) MoveWindow(_child, 0, 0, s.Width, s.Height, true);
        }

        public bool Attached { get { return _child != IntPtr.Zero; } }   // AutoCAD 这边查"工具箱挂上没"

        private void OnClick(IntPtr ctx, string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // 发命令前先交还焦点, 让命令在 AutoCAD 里收字。
            _keep = false;
            if (KeepFocusHook != null)
                try { KeepFocusHook(false); } catch { }
            // The trailing space ends the command like Enter. The flags activate the document,
            // don't wrap up an inactive document, and echo the command.
            doc.SendStringToExecute(cmd + " ", true, false, true);
        }
    }
}
