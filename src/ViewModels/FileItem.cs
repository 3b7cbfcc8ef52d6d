namespace FormatConvert_Mobile.ViewModels
{
    /// <summary>
    /// One entry of a folder listing: a file or a folder, its icon and the text under its name.
    /// </summary>
    public class FileItem
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public bool IsDir { get; set; }
        public string OpIcon { get; set; }
        public string ModifyTime { get; set; }
    }
}
