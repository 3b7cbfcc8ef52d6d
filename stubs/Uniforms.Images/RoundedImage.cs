// Stand-in for the Uniforms.Images package, which the registry does not serve: an Image with a
// rounded border, whose border values are kept for the renderer that draws them.
using Xamarin.Forms;

namespace Uniforms.Images
{
    public class RoundedImage : Image
    {
        public static readonly BindableProperty BorderRadiusProperty = BindableProperty.Create(nameof(BorderRadius), typeof(double), typeof(RoundedImage), 0d);
        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create(nameof(BorderThickness), typeof(double), typeof(RoundedImage), 0d);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(RoundedImage), Color.Default);

        public double BorderRadius { get => (double)GetValue(BorderRadiusProperty); set => SetValue(BorderRadiusProperty, value); }
        public double BorderThickness { get => (double)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
    }
}
