/*
 * Converts between .NET strings and null-terminated byte strings in the process's default ANSI
 * code page, for text exchanged with AmiBroker. Read and Write work on caller-provided fixed-size
 * buffers, and Alloc returns new unmanaged memory. The unsigned and ASCII variants strip
 * Vietnamese diacritics first.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using TelriDex.MetaKit.Contracts.Text;

namespace TelriDex.MetaKit.AmiPlugin.Native
{
    /// <summary>Chuỗi ANSI C (null-terminated) theo codepage mặc định của quá trình.</summary>
    internal static class AnsiText
    {
        private static readonly Encoding Ansi = CreateAnsiEncoding();

        /// <summary>Codepage ANSI mặc định; fallback ASCII nếu không lấy được.</summary>
        private static Encoding CreateAnsiEncoding()
        {
            try { return Encoding.Default; }
            catch { return Encoding.ASCII; }
        }

        public static string FromPtr(IntPtr ptr)
        {
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(ptr);
        }

        public static unsafe string Read(byte* buffer, int capacity)
        {
            // Scanning stops at the first zero byte or at capacity, so a buffer with no terminator
            // is read in full.
            int len = 0;
            while (len < capacity && buffer[len] != 0) len++;
            return len == 0 ? string.Empty : new string((sbyte*)buffer, 0, len, Ansi);
        }

        public static unsafe void Write(byte* buffer, int capacity, string text)
        {
            if (capacity <= 0) return;
            var bytes = string.IsNullOrEmpty(text) ? Array.Empty<byte>() : Ansi.GetBytes(text);
            // One byte is kept for the terminator. With capacity 64, a 70-byte text writes 63
            // bytes and then zeros, and the rest of the buffer is always zero-filled.
            int n = Math.Min(bytes.Length, capacity - 1);
            for (int i = 0; i < n; i++) buffer[i] = bytes[i];
            for (int i = n; i < capacity; i++) buffer[i] = 0;
        }

        /// <summary>Ghi chuỗi đã bỏ dấu tiếng Việt — phía AmiBroker ANSI có thể không hiển
        /// thị được chữ có dấu.</summary>
        public static unsafe void WriteUnsigned(byte* buffer, int capacity, string text)
        {
            Write(buffer, capacity, text == null ? null : VietnameseText.RemoveDiacritics(text));
        }

        /// <summary>Cấp phát chuỗi ANSI bằng Marshal.AllocHGlobal.</summary>
        public static IntPtr Alloc(string text)
        {
            var bytes = string.IsNullOrEmpty(text) ? Array.Empty<byte>() : Ansi.GetBytes(text);
            // The extra byte holds the terminator. The memory is not freed here, so the caller
            // owns it.
            var ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            Marshal.WriteByte(ptr, bytes.Length, 0);
            return ptr;
        }

        public static byte[] ToAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Array.Empty<byte>();

            var asciiText = VietnameseText.RemoveDiacritics(text);
            var bytes = new byte[asciiText.Length];
            for (int i = 0; i < asciiText.Length; i++)
            {
                char c = asciiText[i];
                // Anything outside printable ASCII becomes '?', including line breaks and any
                // letter still non-ASCII after diacritic removal. The result has one byte per
                // character.
                bytes[i] = c >= 32 && c < 127 ? (byte)c : (byte)'?';
            }
            return bytes;
        }
    }
}
