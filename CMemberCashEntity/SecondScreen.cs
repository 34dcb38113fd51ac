/*
 * Serializable holder of an integer SS_IsOpen and SS_DataList, a list kept as one string.
 */
using System;

namespace CMemberCash.Entity
{
    [Serializable]
    public class SecondScreen
    {
        public int SS_IsOpen { get; set; }
        public string SS_DataList { get; set; }
    }
}
