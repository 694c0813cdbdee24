// Stand-in for the LiveCharts and LiveCharts.Wpf chart packages, which NuGet does not serve here.
// It holds only the members this program uses: ChartValues is a working observable collection,
// while CartesianChart and LineSeries are plain elements that draw nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}

namespace LiveCharts.Wpf
{
    public class CartesianChart : Control
    {
        public CartesianChart()
        {
            // Series become logical children, so their bindings see the chart's DataContext.
            Series.CollectionChanged += (sender, e) =>
            {
                foreach (var series in e.NewItems ?? new LineSeries[0])
                {
                    AddLogicalChild(series);
                }
            };
        }

        public ObservableCollection<LineSeries> Series { get; } = new ObservableCollection<LineSeries>();
        public bool DisableAnimations { get; set; }
    }

    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(nameof(Values), typeof(object), typeof(LineSeries));

        public object Values
        {
            get { return GetValue(ValuesProperty); }
            set { SetValue(ValuesProperty, value); }
        }
        public string Title { get; set; }
        public Geometry PointGeometry { get; set; }
    }
}
