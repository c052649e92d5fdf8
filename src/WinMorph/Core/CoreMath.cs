using System;
using System.Runtime.InteropServices;

namespace WinMorph.Core
{
    internal static class CoreMath
    {
        /// <summary>A struct back from its byte image (older backups keep NCM / ICONFONT that way).
        /// A shorter image (e.g. the 500-byte metrics without iPaddedBorderWidth) is zero-filled.</summary>
        public static T FromBytes<T>(byte[] bytes) where T : struct
        {
            var buf = new byte[Math.Max(bytes.Length, Marshal.SizeOf(typeof(T)))];
            Array.Copy(bytes, buf, bytes.Length);
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try { return (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T))!; }
            finally { h.Free(); }
        }
    }
}
