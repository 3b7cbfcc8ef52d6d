/*
 * Plain data item pairing a type name with two colors, FgClr and OlClr.
 */
using Xamarin.Forms;

namespace FormatConvert_Mobile.ViewModels
{
    public class ImageTypeItem
    {
        public string TypeName { get; set; }
        public Color FgClr { get; set; }
        public Color OlClr { get; set; }
    }
}
