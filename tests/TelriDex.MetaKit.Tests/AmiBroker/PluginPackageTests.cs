using System.Reflection.PortableExecutable;

namespace TelriDex.MetaKit.Tests.AmiBroker;

/// <summary>The plugin package in the app's output: AmiBroker finds the plugin's functions by the DLL's export table.</summary>
public class PluginPackageTests
{
    [Fact]
    public void Each_bitness_gets_its_own_MetaKit_dll_exporting_the_plugin_functions()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MetaKit.sln"))) root = Path.GetDirectoryName(root)!;
        // Single fails if more than one build under bin has a plugin folder.
        var plugin = Directory.GetDirectories(Path.Combine(root, "src", "TelriDex.MetaKit.App", "bin"), "plugin", SearchOption.AllDirectories).Single();
        string[] functions = ["Configure", "GetExtraData", "GetPluginInfo", "GetQuotesEx", "GetRecentInfo", "GetStatus",
                              "GetSymbolLimit", "Init", "Notify", "Release", "SetTimeBase"];

        foreach (var (bitness, machine, magic) in new[] { ("x86", Machine.I386, PEMagic.PE32), ("x64", Machine.Amd64, PEMagic.PE32Plus) })
        {
            using var pe = new PEReader(File.OpenRead(Path.Combine(plugin, bitness, "MetaKit.dll")));
            var headers = pe.PEHeaders;
            Assert.Equal((machine, magic), (headers.CoffHeader.Machine, headers.PEHeader!.Magic));
            // An IL-only image has no native export table, which AmiBroker needs to find the
            // functions.
            Assert.False(headers.CorHeader!.Flags.HasFlag(CorFlags.ILOnly));
            Assert.Equal(bitness == "x86", headers.CorHeader.Flags.HasFlag(CorFlags.Requires32Bit));

            // Export directory: NumberOfNames at 24, AddressOfNames at 32 (RVAs of zero-ended names).
            var directory = pe.GetSectionData(headers.PEHeader.ExportTableDirectory.RelativeVirtualAddress).GetReader();
            directory.Offset = 24;
            var count = directory.ReadInt32();
            directory.Offset = 32;
            var names = pe.GetSectionData(directory.ReadInt32()).GetReader();
            var exported = Enumerable.Range(0, count).Select(_ =>
            {
                var name = pe.GetSectionData(names.ReadInt32()).GetReader();
                // Names end with a zero byte, so its index is the name's length.
                return name.ReadUTF8(name.IndexOf(0));
            });
            // Compared sorted; the expected list is already in alphabetical order.
            Assert.Equal(functions, exported.Order());
        }
    }
}
