/*
 * Pairs the display text of one list item with its checked flag.
 */
namespace XLRaterUI.Configs
{
    internal class ListBoxCheckBoxDetail
    {
        public bool IsSelected { get; set; }
        public string Content { get; set; }
        public ListBoxCheckBoxDetail() { }        
    }
}
