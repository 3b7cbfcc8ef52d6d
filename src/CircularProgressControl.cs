using System;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace CircularProgress
{
    /// <summary>
    /// A round progress gauge: a grey ring with a white arc over it that runs clockwise from the top,
    /// one full turn for a Progress of 1.
    /// </summary>
    public class CircularProgressControl : Grid
    {
        const double Radius = 40;
        const double Thickness = 6;

        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(CircularProgressControl), 0d,
            propertyChanged: (bindable, oldValue, newValue) => ((CircularProgressControl)bindable).UpdateArc());

        readonly PathFigure figure = new PathFigure { StartPoint = new Point(Radius, Thickness / 2) };
        readonly ArcSegment arc = new ArcSegment { Size = new Size(Radius - Thickness / 2, Radius - Thickness / 2), SweepDirection = SweepDirection.Clockwise };

        public CircularProgressControl()
        {
            figure.Segments.Add(arc);
            Children.Add(new Ellipse { Stroke = Brush.Gray, StrokeThickness = Thickness, WidthRequest = 2 * Radius, HeightRequest = 2 * Radius });
            Children.Add(new Path { Stroke = Brush.White, StrokeThickness = Thickness, Data = new PathGeometry { Figures = { figure } } });
            UpdateArc();
        }

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        void UpdateArc()
        {
            // A whole turn would end where it starts and draw nothing, so it stops just short.
            double angle = Math.Max(0, Math.Min(Progress, 0.9999)) * 2 * Math.PI;
            double r = Radius - Thickness / 2;
            arc.Point = new Point(Radius + r * Math.Sin(angle), Radius - r * Math.Cos(angle));
            arc.IsLargeArc = angle > Math.PI;
        }
    }
}
