// Stand-in for the LiveCharts package (chart data types), which no registry here serves.
// Only the members ObsaRix calls: value lists, the legend position and the series list.
using System.Collections;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public enum LegendLocation
    {
        None,
        Bottom
    }

    /// <summary>The values of one series.</summary>
    public interface IChartValues : IList
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }

    /// <summary>The series of a chart; holds LiveCharts.Wpf series objects.</summary>
    public class SeriesCollection : ObservableCollection<object>
    {
    }
}

namespace LiveCharts.Defaults
{
    /// <summary>A single value whose changes a chart redraws.</summary>
    public class ObservableValue : System.ComponentModel.INotifyPropertyChanged
    {
        private double _value;

        public ObservableValue(double value)
        {
            _value = value;
        }

        public double Value
        {
            get => _value;
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}

namespace LiveCharts.Charts
{
    /// <summary>The chart core of the package; the app only imports this namespace.</summary>
    public abstract class ChartCore
    {
    }
}
