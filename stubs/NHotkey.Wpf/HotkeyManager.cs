// Stand-in for the NHotkey.Wpf package (namespaces NHotkey and NHotkey.Wpf), which no package registry serves:
// system-wide hotkeys by name, registered with user32's RegisterHotKey against a message-only window whose
// HwndSource hook hands each WM_HOTKEY to the handler given for that name.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace NHotkey
{
    public class HotkeyEventArgs : EventArgs
    {
        internal HotkeyEventArgs(string name) => Name = name;

        /// <summary>The name the hotkey was registered under.</summary>
        public string Name { get; }
    }
}

namespace NHotkey.Wpf
{
    public class HotkeyManager
    {
        private const int WM_HOTKEY = 0x0312;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        private static HotkeyManager _current;

        /// <summary>The one manager; made on first use, on the thread (with a dispatcher) that first uses it.</summary>
        public static HotkeyManager Current => _current ??= new HotkeyManager();

        private readonly HwndSource _source;
        private readonly Dictionary<string, (int Id, EventHandler<HotkeyEventArgs> Handler)> _hotkeys = new();
        private int _lastId;

        private HotkeyManager()
        {
            _source = new HwndSource(new HwndSourceParameters("HotkeyManager") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
            _source.AddHook(WndProc);
        }

        /// <summary>
        /// Registers the key with its modifiers under the name, first taking away any hotkey already held under it.
        /// Throws when Windows refuses the key (another program holds it).
        /// </summary>
        public void AddOrReplace(string name, Key key, ModifierKeys modifiers, EventHandler<HotkeyEventArgs> handler)
        {
            Remove(name);
            int id = ++_lastId;
            // ModifierKeys holds the MOD_ALT/MOD_CONTROL/MOD_SHIFT/MOD_WIN values RegisterHotKey takes.
            if (!RegisterHotKey(_source.Handle, id, (uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Hotkey '{name}' ({modifiers}+{key}) could not be registered");
            }
            _hotkeys[name] = (id, handler);
        }

        /// <summary>Takes away the hotkey held under the name, if any.</summary>
        public void Remove(string name)
        {
            if (_hotkeys.Remove(name, out var hotkey))
            {
                UnregisterHotKey(_source.Handle, hotkey.Id);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                foreach (var (name, hotkey) in _hotkeys)
                {
                    if (hotkey.Id == id)
                    {
                        hotkey.Handler?.Invoke(this, new HotkeyEventArgs(name));
                        handled = true;
                        break;
                    }
                }
            }
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
