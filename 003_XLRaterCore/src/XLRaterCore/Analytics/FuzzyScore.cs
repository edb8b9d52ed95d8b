using System;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Similarity of two rows' key text: four measures (0..1) and their weighted composite.
    /// Label and ColourHex (row background, no leading '#') follow from the composite.
    /// </summary>
    public class FuzzyScore
    {
        public double Levenshtein { get; set; }
        public double JaroWinkler { get; set; }
        public double Soundex     { get; set; }
        public double TokenSort   { get; set; }

        public double Composite =>
            Math.Round(0.30 * Levenshtein + 0.30 * JaroWinkler + 0.10 * Soundex + 0.30 * TokenSort, 4);

        public string Label =>
            Composite >= 0.999 ? "Exact" :
            Composite >= 0.90  ? "High" :
            Composite >= 0.75  ? "Medium" : "Low";

        public string ColourHex =>
            Label == "Exact"  ? "F4B6B6" :
            Label == "High"   ? "FFD7B5" :
            Label == "Medium" ? "FFF2B3" : "E8F0FE";
    }
}
