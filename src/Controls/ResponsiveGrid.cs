using System;
using System.Windows;
using System.Windows.Controls;

namespace Calralio.Controls
{
    /// <summary>Lays its children out in as many equal columns as fit MinItemWidth, at least one; rows take their tallest child.</summary>
    public class ResponsiveGrid : Panel
    {
        public double MinItemWidth { get; set; } = 240;

        private int Columns(double width) => double.IsInfinity(width) ? 1 : Math.Max(1, (int)(width / MinItemWidth));

        protected override Size MeasureOverride(Size available)
        {
            var cell = new Size(available.Width / Columns(available.Width), double.PositiveInfinity);
            double widest = 0;
            foreach (UIElement c in InternalChildren)
            {
                c.Measure(cell);
                widest = Math.Max(widest, c.DesiredSize.Width);
            }
            return new Size(double.IsInfinity(available.Width) ? widest : available.Width,
                Rows(Columns(available.Width), 0));
        }

        protected override Size ArrangeOverride(Size final)
        {
            var cols = Columns(final.Width);
            Rows(cols, final.Width / cols);
            return final;
        }

        /// <summary>Total height of the rows; arranges the children when a cell width is given.</summary>
        private double Rows(int cols, double cellWidth)
        {
            double top = 0;
            for (var i = 0; i < InternalChildren.Count; i += cols)
            {
                var end = Math.Min(i + cols, InternalChildren.Count);
                double height = 0;
                for (var j = i; j < end; j++) height = Math.Max(height, InternalChildren[j].DesiredSize.Height);
                if (cellWidth > 0)
                    for (var j = i; j < end; j++) InternalChildren[j].Arrange(new Rect((j - i) * cellWidth, top, cellWidth, height));
                top += height;
            }
            return top;
        }
    }
}
