/*
 * Installer page whose text box key handler inserts plus and minus characters itself. It turns the
 * WPF key into a virtual key, reads the current keyboard state and asks user32 ToUnicode which
 * character the active layout gives. The character replaces any selection, the caret moves past
 * it, and the key is marked handled so the box does not process it again.
 */
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using Privobex.Installer;
using Privobex.Installer.UI;
using Privobex.Installer.Windows;

namespace Privobex.Otter.Setup.UI
{
    /// <summary>
    /// Interaction logic for BackupDatabasePage.xaml
    /// </summary>
    public partial class BackupDatabasePage : InstallerPageBase
    {
        public BackupDatabasePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Only the four keys below are handled; any other key passes through untouched, and a key
        /// that yields no character is also left to the text box.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.OemMinus:
                case Key.OemPlus:
                case Key.Add:
                case Key.Subtract:
                    var ch = GetCharFromKey(e.Key);

                    if (ch != null)
                    {
                        var textBox = (TextBox)sender;
                        textBox.SelectedText = ch.ToString();
                        // Setting SelectedText leaves the new text selected, so the selection is
                        // collapsed to just after the one inserted character.
                        textBox.Select(textBox.CaretIndex + 1, 0);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private static char? GetCharFromKey(Key key)
        {
            var virtualKey = KeyInterop.VirtualKeyFromKey(key);
            // ToUnicode reads the full 256-entry state so that modifiers held at this moment
            // decide the character.
            byte[] keyboardState = new byte[256];
            NativeMethods.GetKeyboardState(keyboardState);

            var scanCode = NativeMethods.MapVirtualKey((uint)virtualKey, MapType.MAPVK_VK_TO_VSC);
            StringBuilder stringBuilder = new StringBuilder(2);

            // A result below one means no character (zero) or a dead key (negative); otherwise
            // only the first buffer character is used.
            int result = NativeMethods.ToUnicode((uint)virtualKey, scanCode, keyboardState, stringBuilder, stringBuilder.Capacity, 0);
            
            // no character
            if (result < 1) return null;

            return stringBuilder[0];
        }

        private enum MapType : uint
        {
            MAPVK_VK_TO_VSC = 0x0,
            MAPVK_VSC_TO_VK = 0x1,
            MAPVK_VK_TO_CHAR = 0x2,
            MAPVK_VSC_TO_VK_EX = 0x3
        }

        private static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder pwszBuff, int cchBuff, uint wFlags);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool GetKeyboardState(byte[] lpKeyState);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern uint MapVirtualKey(uint uCode, MapType uMapType);
        }
    }
}
