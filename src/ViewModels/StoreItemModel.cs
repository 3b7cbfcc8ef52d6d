/*
 * One plan in the store list: display texts, a product id and a selection flag that sets the
 * border color.
 */
using Xamarin.Forms;

namespace FormatConvert_Mobile.ViewModels
{
    public class StoreItemModel : BaseViewModel
    {
        public string PriceText{get;set;}
        public string DescText{get;set;}

        Color borderColor;
        public Color BorderColor {
            get => borderColor;
            set { SetProperty(ref borderColor, value); }
        }
        bool isSelected;
        public bool IsSelected {
            get => isSelected;
            // Selected plans get a white border, others SlateBlue; only BorderColor raises a
            // change notification.
            set { 
                isSelected = value; 
                BorderColor = isSelected ? Color.White : Color.SlateBlue;
            }
        }
        public string Id{get;set;}
    }
}
