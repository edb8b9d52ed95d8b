using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using XLRaterCore.Analytics;
using XLRaterCore.AI.Providers;

namespace XLRaterUI.Panels
{
    public partial class ChartBuilderPanel : UserControl
    {
        private NativeDuckDbExecutor? _executor;
        private DataTable? _lastData;
        private bool _webViewReady;

        public Action<string>? OnTableSelected { get; set; }
        public Action? OnSaveChart { get; set; }
        public Action<ChartConfig>? OnPushToExcel { get; set; }

        private List<string> _columns = new();

        public ChartBuilderPanel()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                try
                {
                    var userData = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "XLPlusPlus_WebView2");
                    System.IO.Directory.CreateDirectory(userData);
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment
                        .CreateAsync(null, userData);
                    ChartBrowser.EnsureCoreWebView2Async(env).ContinueWith(t =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (t.IsFaulted) { _webViewReady = false; SetStatus("WebView2 unavailable — Render will open in browser."); return; }
                            _webViewReady = true;
                            ChartBrowser.NavigateToString(EmptyHtml());
                        });
                    });
                }
                catch (Exception ex) { _webViewReady = false; SetStatus("WebView2 error: " + ex.Message + " — Render will open in browser."); }
            };
        }

        public void SetExecutor(NativeDuckDbExecutor executor) => _executor = executor;

        public void SetTables(IEnumerable<string> tables)
        {
            CmbTable.ItemsSource = tables.ToList();
            CmbTable.SelectedIndex = 0;
        }

        public void RefreshColumns() => CmbTable_SelectionChanged(CmbTable, null!);

        private void CmbTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbTable.SelectedItem is not string table || string.IsNullOrWhiteSpace(table) || _executor == null) return;

            _columns = DuckDbPivotEngine.GetColumns(_executor, table);

            CmbX.ItemsSource = _columns;
            CmbY.ItemsSource = _columns;
            var seriesColumns = new List<string> { "(none)" };
            seriesColumns.AddRange(_columns);
            CmbSeries.ItemsSource = seriesColumns;
            if (_columns.Count > 0) CmbX.SelectedIndex = 0;
            if (_columns.Count > 1) CmbY.SelectedIndex = 1;
            CmbSeries.SelectedIndex = 0;

            OnTableSelected?.Invoke(table);
            LoadPreview(table);
        }

        private void LoadPreview(string table)
        {
            if (_executor == null) return;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var safe = table.Replace("\"", "\"\"");
                    var result = _executor.Execute($"SELECT * FROM \"{safe}\" LIMIT 100");
                    if (!result.IsSuccess) return;
                    _lastData = result.Table;
                    Dispatcher.Invoke(() =>
                    {
                        DataPreviewGrid.ItemsSource = result.Table.DefaultView;
                        TxtRowCount.Text = $"{result.Table.Rows.Count} rows";
                    });
                }
                catch { }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            var prompt = TxtPrompt.Text?.Trim();
            var table  = CmbTable.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(prompt) || string.IsNullOrWhiteSpace(table)) return;

            SetStatus("AI is selecting the best chart configuration...");

            // Get column data types for better AI decisions
            var colTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                _executor?.ExecuteStreaming(
                    $"SELECT column_name, data_type FROM information_schema.columns WHERE table_name = '{table.Replace("'", "''")}'",
                    r => colTypes[r[0]?.ToString() ?? ""] = r[1]?.ToString() ?? "");
            }
            catch { }

            // Build rich column description
            var colDesc = string.Join("\n", _columns.Select(c =>
            {
                var dtype = colTypes.ContainsKey(c) ? colTypes[c] : "VARCHAR";
                var isDate = dtype.StartsWith("DATE") || dtype.StartsWith("TIMESTAMP");
                var isNum  = dtype.StartsWith("DOUBLE") || dtype.StartsWith("FLOAT") ||
                             dtype.StartsWith("DECIMAL") || dtype == "INTEGER" || dtype == "BIGINT";
                var label  = isDate ? "DATE" : isNum ? "NUMERIC" : "TEXT";
                return $"  - \"{c}\" ({label})";
            }));

            var aiPrompt =
                $"Table: {table}\n" +
                $"Columns:\n{colDesc}\n\n" +
                $"User wants: {prompt}\n\n" +
                $"Pick the best chart. Respond ONLY in this exact format:\n" +
                $"CHART_TYPE: bar|line|area|pie|doughnut|scatter|histogram\n" +
                $"X: column_name\n" +
                $"Y: column_name\n" +
                $"SERIES: column_name_or_none\n" +
                $"FILTER: sql_where_clause_or_blank\n\n" +
                $"RULES:\n" +
                $"- DATE on X → line or area\n" +
                $"- TEXT on X with few values → bar or pie\n" +
                $"- NUMERIC X and NUMERIC Y → scatter\n" +
                $"- Pie/doughnut only if X has < 10 distinct values\n" +
                $"- SERIES: pick a TEXT column to split by colour, or 'none'\n" +
                $"- FILTER: blank unless user specifies a condition";

            var provider = AiProviderFactory.CreateFresh();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var response = provider.CompleteAsync(
                        "You are a data visualisation expert. Choose the best chart type and axes. Follow the format exactly.",
                        aiPrompt, CancellationToken.None).Result;
                    Dispatcher.Invoke(() => { ApplyAiResponse(response); SetStatus("AI configured — click ▶ Render to view."); });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => SetStatus("AI error: " + ex.Message));
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void ApplyAiResponse(string response)
        {
            foreach (var line in response.Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith("CHART_TYPE:")) SetChartType(l.Substring(11).Trim().ToLower());
                else if (l.StartsWith("X:"))         SelectCombo(CmbX, l.Substring(2).Trim().Trim('"'));
                else if (l.StartsWith("Y:"))         SelectCombo(CmbY, l.Substring(2).Trim().Trim('"'));
                else if (l.StartsWith("SERIES:"))    { var v = l.Substring(7).Trim().Trim('"'); SelectCombo(CmbSeries, v == "none" ? "(none)" : v); }
                else if (l.StartsWith("FILTER:"))    { var v = l.Substring(7).Trim(); if (v != "blank" && !string.IsNullOrWhiteSpace(v)) TxtFilter.Text = v; }
            }
        }

        private void SetChartType(string type)
        {
            foreach (ComboBoxItem item in CmbChartType.Items)
                if (item.Tag?.ToString() == type) { CmbChartType.SelectedItem = item; return; }
            CmbChartType.SelectedIndex = 0;
        }

        private void SelectCombo(ComboBox cmb, string value)
        {
            foreach (var item in cmb.Items)
                if (item?.ToString()?.Equals(value, StringComparison.OrdinalIgnoreCase) == true)
                { cmb.SelectedItem = item; return; }
        }

        private void Render_Click(object sender, RoutedEventArgs e)
        {
            if (!_webViewReady)
            {
                SetStatus("Initialising chart renderer...");
                // Retry WebView2 init in background then re-render
                try
                {
                    ChartBrowser.CoreWebView2InitializationCompleted += OnWebViewReadyRetry;
                    ChartBrowser.Source = new Uri("about:blank");
                }
                catch { RenderInBrowser(); }
                return;
            }

            var config = BuildConfig();
            if (config == null) return;

            SetStatus("Loading data...");
            var sql = BuildSql(config);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    var result = _executor!.Execute(sql);
                    Dispatcher.Invoke(() =>
                    {
                        if (!result.IsSuccess) { SetStatus("Query error: " + result.Error); return; }
                        _lastData = result.Table;
                        DataPreviewGrid.ItemsSource = result.Table.DefaultView;
                        TxtRowCount.Text = $"{result.Table.Rows.Count} rows";

                        var html = BuildChartHtml(config, result.Table);
                        ChartBrowser.NavigateToString(html);
                        StatusOverlay.Visibility = Visibility.Collapsed;
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => SetStatus("Render error: " + ex.Message));
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private ChartConfig? BuildConfig()
        {
            var table   = CmbTable.SelectedItem as string;
            var xCol    = CmbX.SelectedItem as string;
            var yCol    = CmbY.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(xCol) || string.IsNullOrWhiteSpace(yCol))
            { SetStatus("Select Table, X and Y columns."); return null; }
            var seriesCol  = CmbSeries.SelectedItem as string;
            var chartType  = (CmbChartType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "bar";
            var filter     = TxtFilter.Text?.Trim();

            return new ChartConfig
            {
                Table     = table,
                ChartType = chartType,
                XColumn   = xCol,
                YColumn   = yCol,
                Series    = seriesCol == "(none)" ? null : seriesCol,
                Filter    = filter,
            };
        }

        private string BuildSql(ChartConfig cfg)
        {
            var safeT = cfg.Table.Replace("\"", "\"\"");
            var safeX = cfg.XColumn.Replace("\"", "\"\"");
            var safeY = cfg.YColumn.Replace("\"", "\"\"");
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(cfg.Series))
            {
                var safeS = cfg.Series.Replace("\"", "\"\"");
                sb.Append($"SELECT \"{safeX}\", \"{safeS}\", SUM(TRY_CAST(\"{safeY}\" AS DOUBLE)) AS \"{safeY}\" FROM \"{safeT}\"");
                if (!string.IsNullOrWhiteSpace(cfg.Filter)) sb.Append($" WHERE {cfg.Filter}");
                sb.Append($" GROUP BY \"{safeX}\", \"{safeS}\" ORDER BY \"{safeX}\"");
            }
            else
            {
                sb.Append($"SELECT \"{safeX}\", SUM(TRY_CAST(\"{safeY}\" AS DOUBLE)) AS \"{safeY}\" FROM \"{safeT}\"");
                if (!string.IsNullOrWhiteSpace(cfg.Filter)) sb.Append($" WHERE {cfg.Filter}");
                sb.Append($" GROUP BY \"{safeX}\" ORDER BY \"{safeX}\"");
            }
            return sb.ToString();
        }

        private string BuildChartHtml(ChartConfig cfg, DataTable data)
        {
            var xCol  = cfg.XColumn;
            var yCol  = cfg.YColumn;
            var sCol  = cfg.Series;
            var type  = cfg.ChartType == "area" ? "line" : cfg.ChartType;
            var fill  = cfg.ChartType == "area" ? "true" : "false";

            // Build datasets
            string datasets;
            if (!string.IsNullOrWhiteSpace(sCol) && data.Columns.Contains(sCol))
            {
                var series = data.AsEnumerable().Select(r => r[sCol]?.ToString()).Distinct().ToList();
                var labels = data.AsEnumerable().Select(r => r[xCol]?.ToString()).Distinct()
                    .Select(v => $"\"{EscapeJs(v)}\"").ToList();
                var colors = new[] { "#217346","#2E9E5B","#1D6F42","#4CAF50","#81C784","#388E3C","#66BB6A","#145A32","#A5D6A7","#1B5E20" };
                var dsList = series.Select((s, i) =>
                {
                    var vals = labels.Select(l =>
                    {
                        var lv = l.Trim('"');
                        var row = data.AsEnumerable().FirstOrDefault(r =>
                            r[xCol]?.ToString() == lv && r[sCol]?.ToString() == s);
                        return row != null ? (double.TryParse(row[yCol]?.ToString(), System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var dv) ? dv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null") : "null";
                    });
                    var col = colors[i % colors.Length];
                    return $"{{label:\"{EscapeJs(s!)}\",data:[{string.Join(",",vals)}],backgroundColor:\"{col}88\",borderColor:\"{col}\",fill:{fill.ToLower()},tension:0.3}}";
                });
                datasets = "[" + string.Join(",", dsList) + "]";

                return ChartHtml(type, "[" + string.Join(",", labels) + "]", datasets, xCol, yCol);
            }
            else
            {
                // Single series or pie/doughnut
                var isPie = type == "pie" || type == "doughnut";
                var labels = new List<string>();
                var values = new List<string>();
                var bgColors = new List<string>();
                var colors = new[] { "#217346","#2E9E5B","#4CAF50","#81C784","#A5D6A7","#1D6F42","#145A32","#388E3C","#66BB6A","#1B5E20" };
                int ci = 0;

                if (isPie)
                {
                    foreach (DataRow row in data.Rows)
                    {
                        labels.Add("\"" + EscapeJs(row[xCol]?.ToString()) + "\"");
                        values.Add(double.TryParse(row[yCol]?.ToString(),
                            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dv)
                            ? dv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");
                        bgColors.Add($"\"{colors[ci++ % colors.Length]}\"");
                    }
                    datasets = $"[{{data:[{string.Join(",",values)}],backgroundColor:[{string.Join(",",bgColors)}]}}]";
                }
                else
                {
                    foreach (DataRow row in data.Rows)
                    {
                        labels.Add("\"" + EscapeJs(row[xCol]?.ToString()) + "\"");
                        values.Add(double.TryParse(row[yCol]?.ToString(),
                            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dv)
                            ? dv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");
                    }
                    datasets = $"[{{label:\"{EscapeJs(yCol)}\",data:[{string.Join(",",values)}],backgroundColor:\"#21734688\",borderColor:\"#217346\",fill:{fill.ToLower()},tension:0.3}}]";
                }
                return ChartHtml(type, "[" + string.Join(",", labels) + "]", datasets, xCol, yCol);
            }
        }

        private static string ChartHtml(string type, string labels, string datasets,
            string xLabel, string yLabel)
        {
            var showAxes = type != "pie" && type != "doughnut";
            return $@"<!DOCTYPE html>
<html><head>
<script src=""https://cdn.jsdelivr.net/npm/chart.js@4.4.0/dist/chart.umd.min.js""></script>
<style>
body{{margin:0;background:#fff;display:flex;align-items:center;
     justify-content:center;height:100vh;}}
canvas{{max-width:100%;max-height:90vh;}}
</style></head><body>
<canvas id=""c""></canvas>
<script>
new Chart(document.getElementById('c'),{{
  type:'{type}',
  data:{{labels:{labels},datasets:{datasets}}},
  options:{{
    responsive:true,
    plugins:{{legend:{{position:'top'}},tooltip:{{mode:'index',intersect:false}}}},
    scales:{{{(showAxes ? $"x:{{title:{{display:true,text:'{EscapeJs(xLabel)}'}}}},y:{{title:{{display:true,text:'{EscapeJs(yLabel)}'}}}}" : "")}}}
  }}
}});
</script></body></html>";
        }
        private void OnWebViewReadyRetry(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            ChartBrowser.CoreWebView2InitializationCompleted -= OnWebViewReadyRetry;
            if (!e.IsSuccess) { SetStatus("WebView2 not available — opening chart in browser."); _webViewReady = false; RenderInBrowser(); return; }
            _webViewReady = true;
            Render_Click(null!, null!);
        }

        private void RenderInBrowser()
        {
            var config = BuildConfig();
            if (config == null) return;
            SetStatus("Loading data...");
            var sql = BuildSql(config);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var result = _executor!.Execute(sql);
                    if (!result.IsSuccess) { Dispatcher.Invoke(() => SetStatus("Query error: " + result.Error)); return; }
                    var html = BuildChartHtml(config, result.Table);
                    var tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "xlpp_chart.html");
                    System.IO.File.WriteAllText(tmpPath, html);
                    System.Diagnostics.Process.Start(tmpPath);
                    Dispatcher.Invoke(() =>
                    {
                        _lastData = result.Table;
                        DataPreviewGrid.ItemsSource = result.Table.DefaultView;
                        TxtRowCount.Text = $"{result.Table.Rows.Count} rows";
                        SetStatus("Chart opened in browser.");
                    });
                }
                catch (Exception ex) { Dispatcher.Invoke(() => SetStatus("Render error: " + ex.Message)); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void PushToExcel_Click(object sender, RoutedEventArgs e)
            => OnPushToExcel?.Invoke(BuildConfig()!);

        private void SaveChart_Click(object sender, RoutedEventArgs e)
            => OnSaveChart?.Invoke();

        private void SetStatus(string msg)
        {
            StatusText.Text = msg;
            StatusOverlay.Visibility = Visibility.Visible;
        }

        private static string EscapeJs(string? s) =>
            s?.Replace("\\","\\\\").Replace("'","\\'").Replace("\"","\\\"").Replace("\n"," ") ?? "";

        private static string EmptyHtml() => "<html><body style='background:#F5F5F5'></body></html>";
    }

    public class ChartConfig
    {
        public string Table      { get; set; }
        public string ChartType  { get; set; }
        public string XColumn    { get; set; }
        public string YColumn    { get; set; }
        public string? Series    { get; set; }
        public string? Filter    { get; set; }
        public string? Title     { get; set; }
    }
}
