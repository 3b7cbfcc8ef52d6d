/*
 * Holds one row's key and value text plus its display settings: key alignment, key and value
 * colors, and whether the value, image and arrow show. The properties raise no change
 * notifications, so values changed after binding do not reach the view.
 */
using Xamarin.Forms;

namespace FormatConvert_Mobile
{
    public class KeyValueModel
    {

        /// <summary>
        /// Defaults: keys align to the start, white keys over light gray values, value and arrow
        /// shown, image hidden because a bool starts false.
        /// </summary>
        LayoutOptions keyHoriOptions = LayoutOptions.Start;
        bool isValueVisible = true;
        bool isImageVisible;
        bool isArrowVisible = true;
        Color keyColor = Color.White;
        Color valColor = Color.LightGray;

        public LayoutOptions KeyHoriOptions {
            get{ return keyHoriOptions; }
            set { keyHoriOptions = value; }
        }


        public string KeyStr
        {
            get;set;
        }

        public string ValueStr
        {
            get;set;
        }

        public Color KeyColor {
            get{ return keyColor; }
            set { keyColor = value; }
        }

        public Color ValColor {
            get{ return valColor; }
            set { valColor = value; }
        }

        public bool IsValueVisible
        {
            get{ return isValueVisible; }
            set { isValueVisible = value; }
        }

        public bool IsImageVisible
        {
            get{ return isImageVisible; }
            set { isImageVisible = value; }
        }

        public bool IsArrowVisible {
            get{ return isArrowVisible; }
            set { isArrowVisible = value; }
        }

    }
}
