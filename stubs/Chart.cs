// Stand-in for System.Windows.Forms.DataVisualization.Charting: Mono's Chart throws
// NotImplementedException from DataPointCollection.DataBindXY and leaves ChartArea.Area3DStyle
// null. Only the members that the program calls are kept: each series is drawn as plain bars over
// the X labels, with the series names when the legend is enabled.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        public ChartNamedElementCollection<Series> Series;
        public ChartNamedElementCollection<ChartArea> ChartAreas;
        public ChartNamedElementCollection<Legend> Legends;
        private static Brush[] SeriesBrushes = { Brushes.SteelBlue, Brushes.DarkOrange, Brushes.SeaGreen };

        public Chart()
        {
            Series = new ChartNamedElementCollection<Series>(this);
            ChartAreas = new ChartNamedElementCollection<ChartArea>(this);
            Legends = new ChartNamedElementCollection<Legend>(this);
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int labelCount = 0;
            double maxValue = 1;
            foreach (Series series in Series)
            {
                labelCount = Math.Max(labelCount, series.Points.XValues.Length);
                foreach (double value in series.Points.YValues)
                {
                    maxValue = Math.Max(maxValue, value);
                }
            }
            int legendY = 2;
            for (int s = 0; s < Series.Count; s++)
            {
                Brush brush = SeriesBrushes[s % SeriesBrushes.Length];
                if (Legends.Exists(legend => legend.Enabled))
                {
                    e.Graphics.FillRectangle(brush, Width - 120, legendY + 3, 10, 10);
                    e.Graphics.DrawString(Series[s].Name, Font, Brushes.Black, Width - 105, legendY);
                    legendY += 16;
                }
                if (labelCount == 0)
                {
                    continue;
                }
                float groupWidth = (Width - 140f) / labelCount;
                float barWidth = groupWidth / (Series.Count + 1);
                float plotHeight = Height - 25f;
                for (int i = 0; i < Series[s].Points.YValues.Length; i++)
                {
                    float barHeight = (float)(Series[s].Points.YValues[i] / maxValue * (plotHeight - 5));
                    e.Graphics.FillRectangle(brush, 5 + i * groupWidth + s * barWidth, plotHeight - barHeight, barWidth, barHeight);
                    if (s == 0)
                    {
                        e.Graphics.DrawString(Series[s].Points.XValues[i], Font, Brushes.Black, 5 + i * groupWidth, plotHeight + 3);
                    }
                }
            }
        }
    }

    public class ChartNamedElement
    {
        public string Name;
        internal Chart Chart;
    }

    public class ChartNamedElementCollection<T> : List<T> where T : ChartNamedElement, new()
    {
        private Chart Chart;

        internal ChartNamedElementCollection(Chart chart)
        {
            Chart = chart;
        }

        public T Add(string name)
        {
            T element = new T();
            element.Name = name;
            element.Chart = Chart;
            Add(element);
            Chart.Invalidate();
            return element;
        }

        public T this[string name]
        {
            // A name with no element gives null in this stub, unlike the charting library, which
            // throws ArgumentException.
            get { return Find(element => element.Name == name); }
        }
    }

    public class Series : ChartNamedElement
    {
        public DataPointCollection Points;

        public Series()
        {
            Points = new DataPointCollection(this);
        }
    }

    public class DataPointCollection
    {
        internal string[] XValues = new string[0];
        internal double[] YValues = new double[0];
        private Series Series;

        internal DataPointCollection(Series series)
        {
            Series = series;
        }

        public void DataBindXY(string[] xValues, double[] yValues)
        {
            XValues = xValues;
            YValues = yValues;
            Series.Chart.Invalidate();
        }
    }

    public class ChartArea : ChartNamedElement
    {
        public Area3DStyle Area3DStyle = new Area3DStyle();
    }

    public class Area3DStyle
    {
        /// <summary>
        /// Kept only so it can be set: OnPaint here always draws flat bars, unlike the charting
        /// library, which draws the area in 3D when this is true.
        /// </summary>
        public bool Enable3D;
    }

    public class Legend : ChartNamedElement
    {
        public bool Enabled = true;
    }
}
