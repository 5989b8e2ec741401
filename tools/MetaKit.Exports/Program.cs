// Build step for the AmiBroker data plugin: AmiBroker loads MetaKit.dll by its native exports, which the C#
// compiler does not write. This reads the built AnyCPU MetaKit.dll and writes one copy per bitness, each
// exporting every public static method of Plugin under its own name, with the C calling convention.
using dnlib.DotNet;
using dnlib.DotNet.MD;
using dnlib.DotNet.Writer;
using dnlib.PE;

namespace TelriDex.MetaKit.AmiPlugin.Exports;

public static class Program
{
    private const string PluginType = "TelriDex.MetaKit.AmiPlugin.Plugin";

    /// <summary>MetaKit.Exports &lt;MetaKit.dll&gt; &lt;x86 folder&gt; &lt;x64 folder&gt;</summary>
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: MetaKit.Exports <MetaKit.dll> <x86 folder> <x64 folder>");
            // Exit code 2 marks wrong usage; 0 means both copies were written.
            return 2;
        }

        Write(args[0], Machine.I386, args[1]);
        Write(args[0], Machine.AMD64, args[2]);
        return 0;
    }

    private static void Write(string input, Machine machine, string folder)
    {
        // Loaded again for each bitness because the loop below changes the module; one shared load
        // would wrap the return types twice.
        using var module = ModuleDefMD.Load(input);
        var plugin = module.Find(PluginType, false) ?? throw new InvalidOperationException(PluginType + " is not in " + input);
        var cdecl = module.CorLibTypes.GetTypeRef("System.Runtime.CompilerServices", "CallConvCdecl");
        foreach (var method in plugin.Methods.Where(m => m.IsPublic && m.IsStatic && !m.IsConstructor))
        {
            method.ExportInfo = new MethodExportInfo(method.Name);
            // The CallConvCdecl modifier on the return type makes the export use the C calling
            // convention.
            method.MethodSig.RetType = new CModOptSig(cdecl, method.MethodSig.RetType);
        }

        var x86 = machine == Machine.I386;
        // A PDB is written only when the input came with one.
        var options = new ModuleWriterOptions(module) { WritePdb = module.PdbState is not null };
        options.PEHeadersOptions.Machine = machine;
        options.PEHeadersOptions.Characteristics = Characteristics.Dll | Characteristics.ExecutableImage
                                                   | (x86 ? Characteristics.Bit32Machine : Characteristics.LargeAddressAware);
        // A module with native exports cannot stay IL-only, so that flag and 32-bit-preferred are
        // cleared. The x86 copy is marked 32-bit-required.
        options.Cor20HeaderOptions.Flags = (module.Cor20HeaderFlags & ~(ComImageFlags.ILOnly | ComImageFlags.Bit32Preferred))
                                           | (x86 ? ComImageFlags.Bit32Required : 0);
        Directory.CreateDirectory(folder);
        module.Write(Path.Combine(folder, Path.GetFileName(input)), options);
    }
}
