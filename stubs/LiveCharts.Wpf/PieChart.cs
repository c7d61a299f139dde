// Stand-in for the LiveCharts.Wpf package (WPF chart controls), which no registry here serves.
// Only the members ObsaRix calls. The controls hold their series and settings and draw nothing.
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts.Wpf
{
    public class PieSeries
    {
        public string Title { get; set; } = "";

        public IChartValues Values { get; set; }

        public bool DataLabels { get; set; }

        public Brush Fill { get; set; }
    }

    public class PieChart : Chart
    {
        /// <summary>Radius of the hole in the middle, in pixels.</summary>
        public double InnerRadius { get; set; }
    }
}

namespace LiveCharts.Wpf.Charts.Base
{
    /// <summary>Base of the chart controls.</summary>
    public abstract class Chart : Control
    {
        public SeriesCollection Series { get; } = new SeriesCollection();

        public LegendLocation LegendLocation { get; set; }

        public bool DisableAnimations { get; set; }
    }
}
