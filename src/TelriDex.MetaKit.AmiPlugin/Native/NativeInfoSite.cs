/*
 * Wraps AmiBroker's native InfoSite function table as an IInfoSite, turning each required function
 * pointer into a cdecl delegate once at construction. TryCreate validates the native struct and
 * reports problems through its out string instead of throwing. The wrappers marshal managed
 * strings into temporary unmanaged ANSI buffers around each native call.
 */
using System;
using System.Runtime.InteropServices;
using TelriDex.MetaKit.AmiPlugin.Configure;
namespace TelriDex.MetaKit.AmiPlugin.Native
{
    /// <summary>Gọi AmiBroker.Import qua InfoSiteNative, giống code C dùng site-&gt;AddStockNew().</summary>
    internal sealed class NativeInfoSite : IInfoSite
    {
        private readonly GetStockQtyFn _getStockQty;
        private readonly AddStockNewFn _addStockNew;
        private readonly SetCategoryNameFn _setCategoryName;
        private readonly SetIndustrySectorFn _setIndustrySector;

        private NativeInfoSite(InfoSiteNative site)
        {
            _getStockQty = Bind<GetStockQtyFn>(site.GetStockQty);
            _addStockNew = Bind<AddStockNewFn>(site.AddStockNew);
            _setCategoryName = Bind<SetCategoryNameFn>(site.SetCategoryName);
            _setIndustrySector = Bind<SetIndustrySectorFn>(site.SetIndustrySector);
        }

        private static T Bind<T>(IntPtr function) where T : Delegate
        {
            // The marshaller returns a Delegate; if it is not already a T, an equivalent T is
            // rebuilt from its target and method.
            var loose = Marshal.GetDelegateForFunctionPointer(function, typeof(T));
            return loose as T ?? (T)Delegate.CreateDelegate(typeof(T), loose.Target, loose.Method);
        }

        public static NativeInfoSite TryCreate(IntPtr sitePtr, out string error)
        {
            error = null;
            if (sitePtr == IntPtr.Zero) { error = "AmiBroker không cung cấp InfoSite."; return null; }
            var native = (InfoSiteNative)Marshal.PtrToStructure(sitePtr, typeof(InfoSiteNative));
            int expectedSize = Marshal.SizeOf(typeof(InfoSiteNative));
            // A StructSize of zero skips this check. A nonzero size smaller than the managed
            // struct means the host table lacks the later entries.
            if (native.StructSize != 0 && native.StructSize < expectedSize)
            {
                error = "Phiên bản AmiBroker quá cũ (cần AmiBroker 5.27 trở lên để dùng AddStockNew).";
                return null;
            }
            // All four functions are required, and any missing pointer rejects the site.
            if (native.GetStockQty == IntPtr.Zero || native.AddStockNew == IntPtr.Zero || native.SetCategoryName == IntPtr.Zero || native.SetIndustrySector == IntPtr.Zero)
            {
                error = "InfoSite của AmiBroker thiếu hàm cần thiết.";
                return null;
            }
            try { return new NativeInfoSite(native); }
            catch (Exception ex) { error = "Không dùng được InfoSite của AmiBroker: " + ex.Message; return null; }
        }

        public int GetStockQty() => _getStockQty();

        public IntPtr AddStockNew(string ticker)
        {
            // The buffer is released with FreeHGlobal in finally. AnsiText.Alloc must therefore
            // return HGlobal memory, and the pointer is invalid once the call returns.
            var ptr = AnsiText.Alloc(ticker);
            // The native return pointer is passed back to the caller unchanged.
            try { return _addStockNew(ptr); }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public void SetCategoryName(int category, int item, string name)
        {
            var ptr = AnsiText.Alloc(name);
            // The int returned by the native function is discarded, as it is in SetIndustrySector.
            try { _setCategoryName(category, item, ptr); }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public void SetIndustrySector(int industry, int sector) => _setIndustrySector(industry, sector);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr AddStockNewFn(IntPtr ticker);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetStockQtyFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetCategoryNameFn(int category, int item, IntPtr name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetIndustrySectorFn(int industry, int sector);
    }
}
