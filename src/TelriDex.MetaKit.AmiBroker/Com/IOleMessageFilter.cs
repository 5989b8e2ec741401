/*
 * Declares a GUID-bound, IUnknown-based COM interface whose method order fixes its vtable slots,
 * so the members must not be reordered.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelriDex.MetaKit.AmiBroker.Com;

[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleMessageFilter
{
    /// <summary>
    /// PreserveSig passes each int back as the raw return value instead of turning failure codes
    /// into exceptions.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType);
}
