/*
 * Builds a pie chart from a set of items. The items are sorted by label and given default colors,
 * then rendered as a legend list and a canvas. A document-ready script passes the canvas id, the
 * click base URL and the item data to OtterPieChart.Init. The chart's client script resource is
 * declared so that function is available.
 */
using Privobex.Otter.WebApplication.Resources;
using System.Collections.Generic;
using System.Linq;
using static Privobex.PrivobexLib.Util;
using static Privobex.Otter.WebApplication.Resources.ClientResources;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class PieChart : Div
    {
        /// <summary>
        /// Defaults are picked by the item's position after sorting and cycle when there are more
        /// than seven items.
        /// </summary>
        private static readonly string[] DefaultColors = { "de5948", "48729d", "ee9d66", "499e8d", "f2d637", "9163AA", "666d76" };

        public static class Color
        {
            public const string Purple = "9163AA";
            public const string Yellow = "f2d637";
            public const string Red = "de5948";
            public const string Orange = "ee9d66";
            public const string Blue = "48729d";
            public const string Green = "499e8d";
            public const string Gray = "666d76";
        }
        private Element ctlCanvas;
        
        public PieChart(IEnumerable<PieChartItem> chartItems, string baseClickUrl)
        {
            // Indexes are assigned after OrderBy, so colors follow label order. For example, the
            // 9th item (i = 8) gets 8 % 7 = 1 and is colored "#48729d" unless it supplied its own
            // Color.
            var data = chartItems.OrderBy(d => d.Label)
                .Select((d, i) => new PieChartItem(d.Label, d.Value, d.Color ?? "#" + DefaultColors[i % DefaultColors.Length], d.HighlightColor, d.Filter))
                .ToList();

            // Each legend entry is a swatch div painted with the item's color followed by "Label
            // (Value)".
            var ctlList = new Ul(data.Select(d => new Li(new Div { Style = "background: " + d.Color+";" }, new Span(d.Label + " (" + d.Value + ")"))))
            {
                Class = "chart-legend"
            };

            this.Controls.Add(ctlList);

            // The canvas needs an ID because the init script locates it by id.
            ctlCanvas = new Element("canvas") {IsIdRequired = true};
            this.Controls.Add(ctlCanvas);

            // The lambda runs at render time, so ctlCanvas.ID is read then rather than during
            // construction.
            this.Controls.Add(new RenderJQueryDocReadyDelegator(w =>{
                w.Write("OtterPieChart.Init(");
                JavaScript.WriteJson(
                    w, 
                    new
                    {
                        cid = ctlCanvas.ID, // render target
                        u = baseClickUrl, // base url for clicking segments
                        chartData = data // data
                    }
                );
                w.Write(");");
            }));
        }
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new[]
            {
                ClientResources.PieChart
            };
        }
    }

    /// <summary>
    /// Immutable data for one slice. Color and HighlightColor may be null, and Filter is passed
    /// through unchanged in the chart data.
    /// </summary>
    internal sealed class PieChartItem
    {
        public PieChartItem(string label, double value, string color = null, string highlightColor = null, string filter = null)
        {
            Label = label;
            Value = value;
            Color = color;
            HighlightColor = highlightColor;
            Filter = filter;
        }

        public double Value { get; }
        public string Color { get; }
        public string HighlightColor { get; }
        public string Label { get; }
        public string Filter { get; }
    }
}
