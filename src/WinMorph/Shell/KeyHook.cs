using System;
using System.Runtime.InteropServices;
using System.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// Low-Level-Tastaturhook auf eigenem Thread mit eigener Nachrichtenschleife;
    /// der Handler entscheidet, ob eine Taste geschluckt wird.
    /// </summary>
    internal sealed class KeyHook
    {
        public delegate bool Handler(bool down, bool up, uint vk, uint flags);
        private readonly Handler handler;
        private W32.HookProc proc;
        private uint threadId;
        private Thread thread;
        public KeyHook(Handler h) { handler = h; }
        public void Start()
        {
            thread = new Thread(() =>
            {
                threadId = W32.GetCurrentThreadId();
                proc = (code, w, l) =>
                {
                    if (code >= 0)
                    {
                        var k = Marshal.PtrToStructure<W32.KBDLLHOOKSTRUCT>(l);
                        int msg = (int)w;
                        bool down = msg == W32.WM_KEYDOWN || msg == W32.WM_SYSKEYDOWN;
                        bool up = msg == W32.WM_KEYUP || msg == W32.WM_SYSKEYUP;
                        bool eat = false;
                        if ((k.flags & 0x10) == 0) // keine injizierten Tasten
                        {
                            try { eat = handler(down, up, k.vkCode, k.flags); } catch { }
                        }
                        if (eat) return (IntPtr)1;
                    }
                    return W32.CallNextHookEx(IntPtr.Zero, code, w, l);
                };
                var hook = W32.SetWindowsHookEx(W32.WH_KEYBOARD_LL, proc, W32.GetModuleHandle(null), 0);
                while (W32.GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
                {
                    W32.TranslateMessage(ref msg);
                    W32.DispatchMessage(ref msg);
                }
                W32.UnhookWindowsHookEx(hook);
            })
            { IsBackground = true, Name = "WinMorph keyboard" };
            thread.Start();
        }
        public void Stop()
        {
            if (threadId != 0) W32.PostThreadMessage(threadId, W32.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        }
        /// <summary>Simuliert einen Tastendruck; der Hook selbst ignoriert ihn,
        /// da er als injiziert (LLKHF_INJECTED) markiert ist.</summary>
        public static void Tap(byte vk)
        {
            W32.keybd_event(vk, 0, 0, UIntPtr.Zero);
            W32.keybd_event(vk, 0, W32.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
    }
}
