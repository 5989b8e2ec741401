/*
 * Checks that the metadata loader reads the JSON envelope files. When a JSON file cannot be
 * parsed, the loader falls back to the MetaKit 5 BinaryFormatter file beside it. Reading such
 * legacy files admits only the expected entity types. Legacy files are written here with
 * BinaryFormatter, under a binder that gives the Contracts types their MetaKit 5 names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace MetaKit.AmiPlugin.Tests
{
    public class MetadataTests
    {
        /// <summary>Writes the Contracts types under the names MetaKit 5 stored them with.</summary>
        private sealed class MetaKit5Names : SerializationBinder
        {
            /// <summary>
            /// Reading is left to the formatter's own type lookup; these tests use this binder only
            /// to write.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) => null;

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                // SymbolItem and List<SymbolItem> get the MetaKit 5 assembly and type names. Any
                // other type is written under mscorlib with its own full name.
                assemblyName = serializedType == typeof(SymbolItem) ? "MetaKit.Entities, Version=5.0.0.0" : "mscorlib";
                typeName = serializedType == typeof(SymbolItem) ? "MetaKit.Entities.SymbolItem"
                    : serializedType == typeof(List<SymbolItem>) ? "System.Collections.Generic.List`1[[MetaKit.Entities.SymbolItem, MetaKit.Entities, Version=5.0.0.0]]"
                    : serializedType.FullName;
            }
        }

        private static void WriteLegacy(string path, object graph, SerializationBinder binder)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A null binder writes every type under its real name, which the foreign-type test
            // relies on.
            using (var stream = File.Create(path))
                new BinaryFormatter { Binder = binder }.Serialize(stream, graph);
        }

        [Fact]
        public void LoaderReadsJsonEnvelopesAndFallsBackToMetaKit5Files()
        {
            using (var data = new DataFolder())
            {
                data.WriteMetadata(DataPaths.TypesJson, new List<SymbolType> { new SymbolType { Type = "index", Name = "Chỉ số" } });
                var types = MetadataLoader.LoadTypes(data.Dir);
                Assert.Equal(DataPaths.TypesJson, types.Source);
                Assert.Equal("Chỉ số", types.Items[0].Name);

                // A JSON file that cannot be read gives way to the MetaKit 5 .dat beside it.
                File.WriteAllText(DataPaths.Extra(data.Dir, DataPaths.SymbolsJson), "{ \"Items\": [");
                WriteLegacy(DataPaths.Extra(data.Dir, DataPaths.SymbolsLegacy),
                    new List<SymbolItem> { new SymbolItem { Symbol = "VNINDEX", Name = "VN-Index", Exchange = "HOSE", Type = "index" } }, new MetaKit5Names());
                // Source names the file actually used, here the legacy .dat rather than the broken
                // JSON.
                var symbols = MetadataLoader.LoadSymbols(data.Dir);
                Assert.Equal(DataPaths.SymbolsLegacy, symbols.Source);
                Assert.Equal("VN-Index", Assert.Single(symbols.Items).Name);

                // No symbol info file of either kind exists, so the loader gives null.
                Assert.Null(MetadataLoader.LoadSymbolInfo(data.Dir));
            }
        }

        [Fact]
        public void BinderRefusesForeignTypes()
        {
            // The binder throws for types outside the entities it expects, whether they come from
            // another assembly or are an unknown name in MetaKit.Entities.
            var binder = new LegacyEntitiesBinder();
            Assert.Throws<SerializationException>(() => binder.BindToType("System", "System.Diagnostics.Process"));
            Assert.Throws<SerializationException>(() => binder.BindToType("MetaKit.Entities", "MetaKit.Entities.Evil"));

            var file = Path.Combine(Path.GetTempPath(), "metakit-" + Guid.NewGuid().ToString("N") + ".dat");
            try
            {
                // A List<Version> written under its real names must also be refused by ReadLegacy.
                WriteLegacy(file, new List<Version> { new Version(1, 2) }, null);
                Assert.Throws<SerializationException>(() => MetadataLoader.ReadLegacy<SymbolItem>(file));
            }
            finally { File.Delete(file); }
        }
    }
}
