using System;
using System.Collections.Generic;

namespace TeldaTia
{
    /// <summary>
    /// Filled from the manifest JSON by property name. A Size of 0 means no size is given.
    /// </summary>
    public class ClientInfo
    {
        public string Version { get; set; }
        public List<string> UpdateUrls { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }
}
