/*
 * Serializable record holding a name, an integer SType and a Url string.
 */
using System;

namespace CMemberCash.Entity
{
    [Serializable]
    public class SecScreen_Data
    {
        public string Name { get; set; }
        public int SType { get; set; }
        public string Url { get; set; }
    }
}
