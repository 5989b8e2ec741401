using System.Collections.Generic;

namespace TelriDex.MetaKit.Contracts.Storage
{
    /// <summary>
    /// Versioned wrapper for metadata documents. It is read without polymorphic TypeNameHandling,
    /// so a tampered file can at worst skip unknown fields instead of instantiating an arbitrary type.
    /// </summary>
    public sealed class MetadataEnvelope<T>
    {
        /// <summary>
        /// The loader warns on files whose Schema is above this value, but still reads them.
        /// </summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// A file without a Schema property deserializes as the current schema.
        /// </summary>
        public int Schema { get; set; } = CurrentSchema;
        public string Producer { get; set; }
        public System.DateTime GeneratedAtUtc { get; set; } = System.DateTime.UtcNow;
        /// <summary>
        /// An explicit "Items": null in the file overrides this default. The loader rejects that
        /// case.
        /// </summary>
        public List<T> Items { get; set; } = new List<T>();
    }
}
