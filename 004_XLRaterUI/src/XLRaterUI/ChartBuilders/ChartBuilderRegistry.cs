/*
 * Holds one shared, fixed list of chart builder instances, in the order the picker shows them, and
 * finds a builder from its display name.
 */
using System.Collections.Generic;

namespace XLRaterUI.ChartBuilders
{
    public static class ChartBuilderRegistry
    {
        private static readonly List<IChartBuilder> _builders = new List<IChartBuilder>
        {
            new GanttChartBuilder(),
            new WaterfallChartBuilder(),
            new VarianceChartBuilder(),
            new GaugeChartBuilder(),
            new FunnelChartBuilder(),
            new ProgressCircleChartBuilder(),
            new TornadoChartBuilder(),
            new MultiLayerDoughnutChartBuilder(),
            new BulletGraphBuilder(),
            new ScoreMeterChartBuilder(),
            new StreamGraphBuilder(),
        };

        public static IReadOnlyList<IChartBuilder> All => _builders;

        /// <summary>
        /// Exact, case-sensitive match. With duplicate names the first in list order wins, and no
        /// match returns null.
        /// </summary>
        public static IChartBuilder FindByName(string name)
        {
            foreach (var builder in _builders)
                if (builder.Name == name)
                    return builder;
            return null;
        }
    }
}
