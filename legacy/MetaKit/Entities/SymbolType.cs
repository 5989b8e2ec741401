/*
 * Plain data holder, serializable by the runtime and Json.NET, describing a symbol category with a
 * priority and HasEOD and HasIntraday flags.
 */
using Newtonsoft.Json;
using System;

namespace MetaKit.Entities
{
    [Serializable, JsonObject]
    public class SymbolType
    {
        public string Type { get; set; }

        public int Priority { get; set; }

        public string Name { get; set; }

        public bool HasEOD { get; set; }

        public bool HasIntraday { get; set; }
    }
}
