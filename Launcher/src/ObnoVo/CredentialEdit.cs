/*
 * Hosts a native Win32 EDIT control in WPF for the account name or password, so typed text stays
 * in the native window and is read out only into a SecureString. BuildWindowCore creates the
 * control and hooks the owner window for colours, WndProc filters messages to the masked field,
 * and DestroyWindowCore clears the text and frees the GDI objects. A masked field can be revealed
 * only while it holds text the user typed. Text set through Display is marked restored and stays
 * hidden until the user edits it, and that first edit clears it.
 */
using Microsoft.Win32;
using ObnoVo;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace ObnoVo
{
    sealed class CredentialEdit : HwndHost
    {
        public event EventHandler Submit;
        internal event EventHandler RevealAvailabilityChanged;
        private readonly bool masked;
        private readonly int limit;
        private IntPtr field;
        private IntPtr font;
        private IntPtr background;
        private HwndSource owner;
        /// <summary>
        /// True while a masked field holds a value set by Display; reveal is refused and the first
        /// edit wipes the value.
        /// </summary>
        private bool restored;
        private bool revealed;
        /// <summary>
        /// Password character the control reported, kept so SetRevealed can put it back.
        /// </summary>
        private IntPtr maskCharacter;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWindowEx(int extended, string cls, string text, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr module, IntPtr param);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr w, uint message, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        static extern IntPtr SetHint(IntPtr w, uint m, IntPtr wp, string hint);
        [DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr w);
        [DllImport("imm32.dll")] static extern IntPtr ImmAssociateContext(IntPtr hwnd, IntPtr context);
        [DllImport("user32.dll")] static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
        [DllImport("user32.dll")] static extern short GetKeyState(int key);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr w);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFont(int height, int width, int escape, int orientation, int weight,
            uint italic, uint underline, uint strike, uint charset, uint outPrecision,
            uint clipPrecision, uint quality, uint family, string face);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr handle);
        [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(uint color);
        [DllImport("gdi32.dll")] static extern uint SetTextColor(IntPtr dc, uint color);
        [DllImport("gdi32.dll")] static extern uint SetBkColor(IntPtr dc, uint color);

        internal CredentialEdit(bool masked, int limit)
        {
            this.masked = masked;
            this.limit = limit;
            Focusable = true;
            KeyboardNavigation.SetIsTabStop(this, true);
        }

        /// <summary>
        /// Answers WM_CTLCOLOREDIT and WM_CTLCOLORSTATIC (0x0133, 0x0138) for this field only,
        /// setting text and background colours (COLORREF values are 0x00BBGGRR) and returning the
        /// brush; other controls of the owner fall through.
        /// </summary>
        private IntPtr FieldColor(IntPtr hwnd, int msg, IntPtr dc, IntPtr control, ref bool handled)
        {
            if ((msg == 0x0133 || msg == 0x0138) && control == field && background != IntPtr.Zero)
            {
                SetTextColor(dc, 0xf5f2ed); SetBkColor(dc, 0x4b3423); handled = true; return background;
            }
            return IntPtr.Zero;
        }

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            // WS_CHILD | WS_VISIBLE | WS_TABSTOP | ES_AUTOHSCROLL, plus ES_PASSWORD (0x20) when
            // masked.
            int style = 0x50010080 | (masked ? 0x20 : 0);
            field = CreateWindowEx(0, "EDIT", null, style, 0, 0, 1, 1, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (field == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            owner = HwndSource.FromHwnd(parent.Handle);
            if (owner != null)
            {
                // The brush is created only when the owner hook can be installed, and FieldColor
                // checks that it is non-zero before using it.
                background = CreateSolidBrush(0x4b3423);
                owner.AddHook(FieldColor);
            }
            // A negative height asks for a 17-pixel character height, and quality 5 is ClearType;
            // the font is attached with WM_SETFONT (0x30) with redraw on.
            font = CreateFont(-17, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Microsoft JhengHei UI");
            if (font != IntPtr.Zero) SendMessage(field, 0x30, font, (IntPtr)1);
            // EM_LIMITTEXT caps input at limit characters, which is what lets Capture size its
            // buffer from limit.
            SendMessage(field, 0xc5, (IntPtr)limit, IntPtr.Zero);
            if (masked)
            {
                // EM_GETPASSWORDCHAR; if the control reports none, U+25CF is used so SetRevealed
                // has a character to restore. Detaching the input method context keeps composition
                // out of the password field.
                maskCharacter = SendMessage(field, 0xd2, IntPtr.Zero, IntPtr.Zero);
                if (maskCharacter == IntPtr.Zero) maskCharacter = (IntPtr)0x25CF;
                ImmAssociateContext(field, IntPtr.Zero);
            }
            // EM_SETCUEBANNER shows this hint while the field is empty.
            SetHint(field, 0x1501, IntPtr.Zero, masked ? "輸入密碼" : "輸入遊戲帳號");
            return new HandleRef(this, field);
        }

        protected override bool TabIntoCore(TraversalRequest request)
        {
            SetFocus(field);
            return true;
        }

        /// <summary>
        /// Enter with no modifiers raises Submit and is swallowed; Tab and Shift+Tab move WPF focus
        /// forward or back instead of reaching the native control.
        /// </summary>
        protected override bool TranslateAcceleratorCore(ref System.Windows.Interop.MSG msg, ModifierKeys mods)
        {
            if (msg.message == 0x0100 && ((int)msg.wParam) == 0x0D && mods == ModifierKeys.None)
            {
                if (Submit != null) Submit(this, EventArgs.Empty);
                return true;
            }
            if (msg.message == 0x0100 && (int)msg.wParam == 0x09 && (mods == ModifierKeys.None || mods == ModifierKeys.Shift))
                return MoveFocus(new TraversalRequest(mods == ModifierKeys.Shift ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
            return base.TranslateAcceleratorCore(ref msg, mods);
        }

        internal SecureString Capture()
        {
            SecureString value = new SecureString();
            // Room for limit characters plus a terminator in UTF-16, so limit 32 needs 66 bytes.
            // WM_GETTEXT (0x0D) returns the copied length without the terminator.
            IntPtr text = Marshal.AllocHGlobal((limit + 1) * 2);
            try
            {
                int length = (int)SendMessage(field, 0x0D, (IntPtr)(limit + 1), text);
                for (int index = 0; index < length; index++)
                    value.AppendChar((char)Marshal.ReadInt16(text, index * 2));
                value.MakeReadOnly();
                return value;
            }
            catch { value.Dispose(); throw; }
            finally
            {
                // The whole buffer is zeroed before it is freed, on success and on failure, so the
                // text is not left in the released memory.
                for (int index = 0; index <= limit; index++) Marshal.WriteInt16(text, index * 2, 0);
                Marshal.FreeHGlobal(text);
            }
        }

        internal bool CanReveal
        {
            // WM_GETTEXTLENGTH (14) is non-zero only when there is text, so an empty field cannot
            // be revealed.
            get { return masked && field != IntPtr.Zero && !restored && SendMessage(field, 14, IntPtr.Zero, IntPtr.Zero) != IntPtr.Zero; }
        }

        internal void SetRevealed(bool show)
        {
            // A request to show becomes hide when revealing is not allowed; nothing is sent if the
            // state already matches.
            show = show && CanReveal;
            if (field == IntPtr.Zero || revealed == show) return;
            revealed = show;
            // EM_SETPASSWORDCHAR with zero shows plain text; the repaint makes the change visible
            // at once.
            SendMessage(field, 0xCC, show ? IntPtr.Zero : maskCharacter, IntPtr.Zero);
            InvalidateRect(field, IntPtr.Zero, true);
        }

        private void NotifyAvailability()
        { if (RevealAvailabilityChanged != null) RevealAvailabilityChanged(this, EventArgs.Empty); }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled)
        {
            if (masked && hwnd == field)
            {
                int key = (int)wp.ToInt64();
                bool controlKey = GetKeyState(0x11) < 0;
                bool shiftKey = GetKeyState(0x10) < 0;
                // WM_SETFOCUS detaches the input method again, and WM_KILLFOCUS masks the text
                // again.
                if (msg == 0x0007) ImmAssociateContext(field, IntPtr.Zero);
                if (msg == 0x0008) SetRevealed(false);
                // Undo is always blocked: WM_UNDO, EM_UNDO, and Ctrl+Z as character 0x1A or as a
                // key press.
                bool undo = msg == 0x0304 || msg == 0x00C7
                    || (msg == 0x0102 && key == 0x1A)
                    || (msg == 0x0100 && controlKey && key == 0x5A);
                // While revealed, copying out is blocked: WM_CUT, WM_COPY, the context menu,
                // Ctrl+C or Ctrl+X characters, Ctrl+C, Ctrl+X or Ctrl+Insert key presses, and
                // Shift+Delete.
                bool copyOut = revealed && (msg == 0x0300 || msg == 0x0301 || msg == 0x007B
                    || (msg == 0x0102 && (key == 0x03 || key == 0x18))
                    || (msg == 0x0100 && ((controlKey && (key == 0x43 || key == 0x58 || key == 0x2D))
                        || (shiftKey && key == 0x2E))));
                if (undo || copyOut)
                {
                    handled = true;
                    return IntPtr.Zero;
                }
                // Messages that change the text: replace selection, paste, clear, cut, printable
                // characters, Backspace, Ctrl+V, Ctrl+X, Delete and Shift+Insert.
                bool editsText = msg == 0x00C2 || msg == 0x0302 || msg == 0x0303 || msg == 0x0300
                    || (msg == 0x0102 && (key >= 0x20 || key == 0x08 || key == 0x16 || key == 0x18))
                    || (msg == 0x0100 && (key == 0x2E || (shiftKey && key == 0x2D)));
                // Editing a restored value first empties the field and clears restored, so the
                // user edits a blank field rather than the loaded value.
                if (restored && editsText) Display(null);
                // The notification is posted rather than raised, so it runs after the control has
                // applied the edit and CanReveal sees the new length.
                if (editsText) Dispatcher.BeginInvoke(new Action(NotifyAvailability));
            }
            return base.WndProc(hwnd, msg, wp, lp, ref handled);
        }

        /// <summary>
        /// Puts a value into the field, or empties it when value is null; a non-empty masked value
        /// marks the field restored.
        /// </summary>
        internal void Display(SecureString value)
        {
            if (field == IntPtr.Zero) return;
            SetRevealed(false);
            restored = masked && value != null && value.Length > 0;
            IntPtr text = value == null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                SendMessage(field, 0x0C, IntPtr.Zero, text);
                // EM_EMPTYUNDOBUFFER (0xCD) drops the earlier text from the undo buffer.
                SendMessage(field, 0xCD, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                // The unmanaged copy is zeroed as it is freed, and listeners are told on every
                // path because reveal availability may have changed.
                if (text != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(text);
                NotifyAvailability();
            }
        }

        /// <summary>
        /// Clears the text before destroying the control, then removes the hook before deleting the
        /// brush it returns, and deletes the font.
        /// </summary>
        protected override void DestroyWindowCore(HandleRef handle)
        {
            Display(null);
            DestroyWindow(handle.Handle);
            field = IntPtr.Zero;
            if (owner != null) { owner.RemoveHook(FieldColor); owner = null; }
            if (background != IntPtr.Zero) { DeleteObject(background); background = IntPtr.Zero; }
            if (font != IntPtr.Zero) { DeleteObject(font); font = IntPtr.Zero; }
        }
    }
}
