/*
 * Pairs a list item's text with whether it is checked.
 */
namespace XLRater.Dashboard
{
    class ListBoxCheckBoxDetail
    {
        public bool IsSelected { get; set; }
        public string Content { get; set; }
    }
}
