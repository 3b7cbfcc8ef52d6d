/*
 * Plain record holding an id, a title text and a description.
 */
namespace FormatConvert_Mobile.Models
{
    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
