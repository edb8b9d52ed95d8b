/*
 * Rewrites KPI value strings into short display forms: percent, signed change, compact count or
 * compact currency. The form is chosen from symbols in the raw text and keywords in the KPI label.
 * FormatAllKpis applies Format in place to the Kpis, LeftKpis and RightKpis lists of every slide.
 */
using System;
using System.Globalization;

namespace XLRaterCore.AI
{
    public static class KpiFormatter
    {
        public static string Format(string raw, string label = null)
        {
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            string lbl = (label ?? "").ToLowerInvariant();

            double num;
            bool isNum = double.TryParse(
                raw.Replace(",","").Replace("$","").Replace("£","").Replace("€","").Replace("%","").Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out num);

            // Blank or non-numeric values such as "See data" come back unchanged, and so does
            // anything with a suffix like "1.2M", because the suffix blocks parsing.
            if (!isNum) return raw;

            // Branches are checked in order and the first match wins. A % in the raw text or a
            // rate-like label gives a percent with one optional decimal, e.g. "12.345%" becomes
            // "12.3%".
            if (raw.Contains("%") || lbl.Contains("rate") || lbl.Contains("pct") ||
                lbl.Contains("percent") || lbl.Contains("margin") || lbl.Contains("growth") ||
                lbl.Contains("share"))
                return num < 0 ? num.ToString("0.#") + "%" : num.ToString("0.#") + "%";

            // Change-like labels without a currency symbol become signed percents: 4.2 gives
            // "+4.2%" and -3 gives "-3%". A raw value containing % has already returned above.
            if ((lbl.Contains("mom") || lbl.Contains("yoy") || lbl.Contains("change") ||
                lbl.Contains("delta") || lbl.Contains("vs ")) &&
                !raw.Contains("$") && !raw.Contains("£") && !raw.Contains("€"))
                return num >= 0 ? "+" + num.ToString("0.#") + "%" : num.ToString("0.#") + "%";

            // Counts abbreviate by size: 2,500,000 gives "2.5M", 1,500 gives "1.5K" and 999 gives
            // "999".
            if (lbl.Contains("count") || lbl.Contains("number") ||
                lbl.Contains("total records") || lbl.Contains("transactions"))
            {
                if (num >= 1_000_000) return (num/1_000_000).ToString("0.#") + "M";
                if (num >= 1_000)     return (num/1_000).ToString("0.#") + "K";
                return num.ToString("N0");
            }

            // Everything else is scaled by absolute magnitude, keeping the currency symbol found
            // first in the order £, €, $. For example, "$1,240,000" gives "$1.2M" and -2,500 gives
            // "-2.5K"; billions keep two optional decimals.
            string sym = raw.Contains("£") ? "£" : raw.Contains("€") ? "€" :
                         raw.Contains("$") ? "$" : "";
            if (Math.Abs(num) >= 1_000_000_000) return sym + (num/1_000_000_000).ToString("0.##") + "B";
            if (Math.Abs(num) >= 1_000_000)     return sym + (num/1_000_000).ToString("0.#") + "M";
            if (Math.Abs(num) >= 1_000)         return sym + (num/1_000).ToString("0.#") + "K";
            if (!string.IsNullOrEmpty(sym))     return sym + num.ToString("N0");
            return num.ToString("N0");
        }

        public static void FormatAllKpis(AiDeckPlan plan)
        {
            if (plan?.Slides == null) return;
            foreach (var slide in plan.Slides)
            {
                FormatKpiList(slide.Kpis);
                FormatKpiList(slide.LeftKpis);
                FormatKpiList(slide.RightKpis);
            }
        }

        static void FormatKpiList(System.Collections.Generic.List<AiKpi> kpis)
        {
            if (kpis == null) return;
            foreach (var kpi in kpis) kpi.Value = Format(kpi.Value, kpi.Label);
        }
    }
}
