/*
 * Serializable holder mapping string keys to the last Quote seen and to a last adjusted date
 * stored as a long.
 */
using System;
using System.Collections.Generic;

using MetaKit.Entities;

namespace MetaKit.Lib
{

    [Serializable]
    public class DataStatus
    {
        public Dictionary<string, Quote> LastUpdated { get; set; }

        public Dictionary<string, long> LastAdjustedDate { get; set; }
    }
}
