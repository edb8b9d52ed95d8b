/*
 * Finds near-duplicate rows in a block of cell values and then acts on the rows the user marked.
 * FindInData turns each data row under the header into one normalised key string built from the
 * chosen columns. It scores every pair of rows with four similarity measures and keeps the pairs
 * whose composite score reaches the threshold. ApplyActions reads each pair's Action, copies rows
 * marked for moving to a named sheet, and then deletes every marked row from the source range.
 * Both methods use 1-based row numbers within the range, where row 1 is the header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Finds near-duplicate rows in a range (header in row 1) by comparing the text of the
    /// key columns pair by pair, and carries out the action chosen for each pair.
    /// </summary>
    public static class FuzzyDuplicateEngine
    {
        /// <summary>(current row, total rows) while scanning.</summary>
        public static event Action<int, int> ProgressChanged;

        /// <summary>
        /// The data array may have any lower bounds (Excel's Value2 is 1-based), and its first row
        /// is the header. Each keyColumns entry is a 0-based column offset, and one outside the
        /// column count throws. Cancelling the token throws OperationCanceledException before each
        /// outer row.
        /// </summary>
        public static FuzzyDuplicateResult FindInData(
            object[,] data, List<int> keyColumns, double threshold, CancellationToken token)
        {
            var sw = Stopwatch.StartNew();
            int r0 = data.GetLowerBound(0), c0 = data.GetLowerBound(1);
            int rows = data.GetLength(0), cols = data.GetLength(1);
            // TotalRows leaves out the header; Math.Max keeps an empty array at 0 rather than -1.
            var result = new FuzzyDuplicateResult { TotalRows = Math.Max(0, rows - 1) };

            // A blank header cell gets a 1-based name, so the third column becomes "Column 3".
            for (int c = 0; c < cols; c++)
                result.Headers.Add(data[r0, c0 + c]?.ToString() ?? $"Column {c + 1}");

            // Row i of the data (1 = first row under the header) -> all values and its key text
            var values = new string[rows][];
            // Index 0, the header, stays null in both arrays; every loop over them starts at 1.
            var keys = new string[rows];
            for (int i = 1; i < rows; i++)
            {
                values[i] = new string[cols];
                for (int c = 0; c < cols; c++)
                    values[i][c] = data[r0 + i, c0 + c]?.ToString() ?? "";
                // Example: key cells "O'Brien," and "Ltd." join to "O'Brien, Ltd.", which
                // normalises to "o brien ltd".
                keys[i] = Normalise(string.Join(" ", keyColumns.Select(k => values[i][k])));
            }

            // Each unordered pair is compared once (b > a), so n data rows cost n(n-1)/2 scorings.
            for (int a = 1; a < rows; a++)
            {
                token.ThrowIfCancellationRequested();
                ProgressChanged?.Invoke(a, rows - 1);
                // A row whose key normalises to empty is never paired, not even with another empty
                // row.
                if (keys[a].Length == 0) continue;

                for (int b = a + 1; b < rows; b++)
                {
                    if (keys[b].Length == 0) continue;
                    var score = Score(keys[a], keys[b]);
                    // The threshold is inclusive and is compared with the composite rounded to
                    // four decimals.
                    if (score.Composite < threshold) continue;
                    result.Pairs.Add(new FuzzyDuplicatePair
                    {
                        RowIndexA = a + 1,  // 1-based row within the range (row 1 = header)
                        RowIndexB = b + 1,
                        ValuesA = values[a],
                        ValuesB = values[b],
                        Score = score
                    });
                }
            }

            // OrderByDescending is stable, so pairs with equal scores keep their scan order.
            result.Pairs = result.Pairs.OrderByDescending(p => p.Score.Composite).ToList();
            result.Duration = sw.Elapsed;
            return result;
        }

        /// <summary>
        /// Carries out each pair's action on the range it was found in: DeleteA/DeleteB remove
        /// the row, MoveAToSheet/MoveBToSheet copy it to <paramref name="sheetName"/> and remove it.
        /// </summary>
        public static void ApplyActions(FuzzyDuplicateResult result, Excel.Range range, string sheetName)
        {
            // SortedSet drops a row named by several pairs and keeps row numbers ascending; pairs
            // with any other Action are ignored.
            var delete = new SortedSet<int>();
            var move = new SortedSet<int>();
            foreach (var p in result.Pairs)
            {
                switch (p.Action)
                {
                    case DuplicateAction.DeleteA: delete.Add(p.RowIndexA); break;
                    case DuplicateAction.DeleteB: delete.Add(p.RowIndexB); break;
                    case DuplicateAction.MoveAToSheet: move.Add(p.RowIndexA); break;
                    case DuplicateAction.MoveBToSheet: move.Add(p.RowIndexB); break;
                }
            }

            Excel.Worksheet source = range.Worksheet;
            int cols = range.Columns.Count;
            // Values are read before any deletion, so moved rows copy the cells as they were.
            object[,] vals = range.Value2;

            if (move.Count > 0)
            {
                Excel.Workbook wb = source.Parent;
                Excel.Worksheet target = null;
                // Sheet names match case-insensitively; if several match, the last one in the loop
                // wins.
                foreach (Excel.Worksheet ws in wb.Worksheets)
                    if (string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase)) target = ws;

                int next;
                if (target == null)
                {
                    // A new sheet goes after the last sheet and first gets the range's header row
                    // (range row 1).
                    target = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                    target.Name = sheetName;
                    WriteRow(target, 1, vals, 1, cols);
                    next = 2;
                }
                else
                {
                    Excel.Range used = target.UsedRange;
                    // The first row below the used area; a used range starting at row 1 with 5
                    // rows gives 6.
                    next = used.Row + used.Rows.Count;
                }

                // Moved rows are appended in ascending range order, one row per number.
                foreach (int r in move)
                    WriteRow(target, next++, vals, r, cols);
            }

            // Bottom-up so the row numbers still to delete stay valid
            foreach (int r in delete.Union(move).OrderByDescending(r => r))
            {
                // Range row r maps to sheet row range.Row + r - 1, so r = 2 in a range starting at
                // row 3 is sheet row 4.
                Excel.Range cell = source.Cells[range.Row + r - 1, range.Column];
                cell.EntireRow.Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
            }
        }

        /// <summary>
        /// Copies range row srcRow (1-based, counted from the array's lower bound) into columns
        /// 1..cols of the target row with a single Value2 write.
        /// </summary>
        private static void WriteRow(Excel.Worksheet ws, int row, object[,] vals, int srcRow, int cols)
        {
            int r0 = vals.GetLowerBound(0), c0 = vals.GetLowerBound(1);
            var line = new object[1, cols];
            for (int c = 0; c < cols; c++) line[0, c] = vals[r0 + srcRow - 1, c0 + c];
            ws.Range[ws.Cells[row, 1], ws.Cells[row, cols]].Value2 = line;
        }

        // ---- scoring ---------------------------------------------------

        internal static FuzzyScore Score(string a, string b) => new FuzzyScore
        {
            Levenshtein = LevenshteinSimilarity(a, b),
            JaroWinkler = JaroWinklerSimilarity(a, b),
            Soundex = SoundexSimilarity(a, b),
            TokenSort = LevenshteinSimilarity(SortTokens(a), SortTokens(b))
        };

        /// <summary>
        /// Lowercases the text, turns every character that is not a letter or digit into a space,
        /// and collapses runs of spaces, so the result has no empty tokens.
        /// </summary>
        private static string Normalise(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s.ToLowerInvariant())
                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Ordinal word order makes "smith john" and "john smith" identical, which gives a
        /// TokenSort score of 1.
        /// </summary>
        private static string SortTokens(string s) =>
            string.Join(" ", s.Split(' ').OrderBy(t => t, StringComparer.Ordinal));

        /// <summary>
        /// Edit distance uses two rolling rows. It is scaled by the longer length, so an empty
        /// string against "abc" scores 0, and two empty strings return 1 before any division.
        /// </summary>
        private static double LevenshteinSimilarity(string a, string b)
        {
            if (a.Length == 0 && b.Length == 0) return 1;
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                // After the swap, prev holds the row just finished, so prev[b.Length] is the final
                // distance.
                var t = prev; prev = cur; cur = t;
            }
            // Example: "kitten" and "sitting" are 3 edits apart with a longer length of 7, giving
            // 1 - 3/7 ≈ 0.571.
            return 1.0 - (double)prev[b.Length] / Math.Max(a.Length, b.Length);
        }

        private static double JaroWinklerSimilarity(string a, string b)
        {
            if (a == b) return 1;
            // Characters match only within this distance of each other: lengths 6 and 6 give 6/2 -
            // 1 = 2; lengths of 3 or less give 0.
            int window = Math.Max(0, Math.Max(a.Length, b.Length) / 2 - 1);
            var matchA = new bool[a.Length];
            var matchB = new bool[b.Length];
            int matches = 0;
            for (int i = 0; i < a.Length; i++)
            {
                for (int j = Math.Max(0, i - window); j < Math.Min(b.Length, i + window + 1); j++)
                {
                    // Each character of a takes the first unused equal character of b inside the
                    // window.
                    if (matchB[j] || a[i] != b[j]) continue;
                    matchA[i] = matchB[j] = true;
                    matches++;
                    break;
                }
            }
            if (matches == 0) return 0;

            // Walks the matched characters of both strings in order; each position where they
            // differ is half a transposition. Both strings have the same number of matched
            // characters, so k stays in bounds.
            int transpositions = 0, k = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (!matchA[i]) continue;
                while (!matchB[k]) k++;
                if (a[i] != b[k]) transpositions++;
                k++;
            }
            double m = matches;
            // Example: "martha" and "marhta" have 6 matches and 2 out-of-order positions, so jaro
            // = (1 + 1 + 5/6) / 3 ≈ 0.944.
            double jaro = (m / a.Length + m / b.Length + (m - transpositions / 2.0) / m) / 3.0;

            int prefix = 0;
            while (prefix < 4 && prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix]) prefix++;
            // A common prefix of up to four characters lifts the score by 0.1 per character of the
            // remaining gap: "mar" gives 0.944 + 0.3 × 0.056 ≈ 0.961.
            return jaro + prefix * 0.1 * (1 - jaro);
        }

        // Share of the words (by position, after sorting) whose Soundex codes agree
        private static double SoundexSimilarity(string a, string b)
        {
            // Words that have no a–z letters give an empty code and are dropped.
            var ca = SortTokens(a).Split(' ').Select(SoundexCode).Where(c => c.Length > 0).ToList();
            var cb = SortTokens(b).Split(' ').Select(SoundexCode).Where(c => c.Length > 0).ToList();
            // Both sides without codes count as equal (1); only one side without codes gives 0.
            if (ca.Count == 0 || cb.Count == 0) return ca.Count == cb.Count ? 1 : 0;
            // Counts codes of a that appear anywhere in b, duplicates included, and divides by the
            // larger count: 2 found out of counts 2 and 3 gives 2/3.
            int same = ca.Count(c => cb.Contains(c));
            return (double)same / Math.Max(ca.Count, cb.Count);
        }

        /// <summary>
        /// Only a–z letters are kept, so digits and non-ASCII letters never affect the code. The
        /// code is the first letter upper-cased, followed by up to three digits taken from the
        /// table.
        /// </summary>
        private static string SoundexCode(string word)
        {
            const string codes = "01230120022455012623010202"; // a..z
            var letters = word.Where(ch => ch >= 'a' && ch <= 'z').ToArray();
            if (letters.Length == 0) return "";
            var sb = new StringBuilder().Append(char.ToUpperInvariant(letters[0]));
            char last = codes[letters[0] - 'a'];
            for (int i = 1; i < letters.Length && sb.Length < 4; i++)
            {
                char code = codes[letters[i] - 'a'];
                // Letters whose code is '0' add nothing, and a code equal to the previous one is
                // not repeated.
                if (code != '0' && code != last) sb.Append(code);
                // 'h' and 'w' do not reset the previous code, so equal codes on both sides of them
                // collapse into one digit.
                if (letters[i] != 'h' && letters[i] != 'w') last = code;
            }
            // Short codes are padded with '0' to four characters.
            return sb.ToString().PadRight(4, '0');
        }
    }
}
