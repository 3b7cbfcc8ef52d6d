/*
 * Observable list of key-value rows tagged with long and short names.
 */
namespace FormatConvert_Mobile
{
    public class GroupedKeyValueModel : System.Collections.ObjectModel.ObservableCollection<KeyValueModel>
    {
        public string LongName { get; set; }
        public string ShortName { get; set; }

    }
}
