/*
 * Holds a status for the AmiBroker status bar and copies it into the PluginStatus struct whose
 * pointer the host supplies. The writer sets StructSize, the code, the colour as a COLORREF and
 * both messages, passing the length of each fixed buffer.
 */
using System;

namespace TelriDex.MetaKit.AmiPlugin.Native
{
    /// <summary>Trạng thái plugin: mã trạng thái, màu (R, G, B), thông điệp ngắn và dài.</summary>
    internal sealed class PluginStatusInfo
    {
        public PluginStatusInfo(int statusCode, byte red, byte green, byte blue, string shortMessage, string longMessage)
        {
            StatusCode = statusCode;
            Red = red;
            Green = green;
            Blue = blue;
            ShortMessage = shortMessage;
            LongMessage = longMessage;
        }

        public int StatusCode { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public string ShortMessage { get; }
        public string LongMessage { get; }

        /// <summary>COLORREF của Windows: 0x00BBGGRR.</summary>
        public uint ColorRef => (uint)(Red | (Green << 8) | (Blue << 16));
    }

    /// <summary>Ghi <see cref="PluginStatusInfo"/> vào struct PluginStatus mà AmiBroker cấp.</summary>
    internal static class PluginStatusWriter
    {
        public static unsafe void Write(IntPtr status, PluginStatusInfo info)
        {
            // A null pointer throws before anything is written.
            if (status == IntPtr.Zero) throw new ArgumentNullException(nameof(status));
            var s = (PluginStatus*)status;
            // StructSize comes from the plugin's own declaration of the struct.
            s->StructSize = sizeof(PluginStatus);
            s->StatusCode = info.StatusCode;
            s->StatusColor = info.ColorRef;
            // Each text is written with its buffer's declared length, 256 for the long message and
            // 32 for the short one.
            AnsiText.WriteUnsigned(s->LongMessage, 256, info.LongMessage);
            AnsiText.WriteUnsigned(s->ShortMessage, 32, info.ShortMessage);
        }
    }
}
