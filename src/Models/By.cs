/*
 * A village's name, code, file name and date, with its buildings, each carrying one standardised
 * designation.
 */
using System.Collections.Generic;

namespace Bygdeinventering_Pro.Models
{
    public class By
    {
        public string By_Namn { get; set; }
        public string By_Kod { get; set; }
        public List<Byggnad> Byggnad { get; set; }
        public string Filnamn { get; set; }
        public string Datum { get; set; }
    }

    public class Byggnad
    {
        public string ByggnadsbenamningStandardiserad { get; set; }
    }
}
