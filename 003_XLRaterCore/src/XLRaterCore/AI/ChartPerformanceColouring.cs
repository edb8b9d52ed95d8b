/*
 * Colours chart bars by how each value compares with the mean of its own series.
 * ApplyPerformanceColours reads the second cell of every row on each Chart slide as a number and
 * passes that series to GetBarColours. GetBarColours returns one hex colour per value, and the
 * list is stored on the slide as BarColours.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XLRaterCore.AI
{
    public static class ChartPerformanceColourer
    {
        public static List<string> GetBarColours(List<double> values,
            string positiveHex, string negativeHex, string neutralHex)
        {
            var colours = new List<string>();
            if (values == null || values.Count == 0) return colours;
            double avg = values.Average();
            foreach (var v in values)
            {
                // The thresholds are 10% either side of the mean. For values 10, 20 and 30 the
                // mean is 20, so 30 (at least 22) gets the positive colour, 10 (at most 18) gets
                // the negative colour and 20 stays neutral.
                if (v >= avg * 1.10) colours.Add(positiveHex);
                else if (v <= avg * 0.90) colours.Add(negativeHex);
                else colours.Add(neutralHex);
            }
            return colours;
        }

        public static void ApplyPerformanceColours(AiDeckPlan plan, DeckColourScheme colours)
        {
            if (plan?.Slides == null) return;
            string pos = colours.HeaderHex;
            string neg = "C0392B";
            string neu = colours.MutedHex;

            foreach (var slide in plan.Slides)
            {
                if (slide.Type != SlideType.Chart || slide.TableRows == null || slide.TableRows.Count == 0) continue;
                var vals = new List<double>();
                foreach (var row in slide.TableRows)
                {
                    double v;
                    // A row with fewer than two cells, or with a second cell that won't parse,
                    // adds 0 rather than being skipped. This keeps the colour list aligned
                    // one-to-one with TableRows.
                    if (row.Length >= 2 &&
                        double.TryParse(row[1], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out v))
                        vals.Add(v);
                    else vals.Add(0);
                }
                slide.BarColours = GetBarColours(vals, pos, neg, neu);
            }
        }
    }
}
