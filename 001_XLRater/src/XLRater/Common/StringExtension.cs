/*
 * Extension that returns the text between the first occurrence of one marker and the first
 * occurrence of another.
 */
namespace XLRater.Common
{
    public static class StringExtension
    {
        /// <summary>
        /// Example: "a[bc]d" with "[" and "]" gives a start of 1+1=2 and a length of 4-1-1=2, so
        /// "bc". Empty text returns empty without searching.
        /// </summary>
        public static string GetSubStringBetweenString(this string text,string startCharacter,string endCharacter)
        {
            return text.Equals(string.Empty)?string.Empty:
                text.Substring(
                    text.IndexOf(startCharacter, System.StringComparison.Ordinal) +
                    startCharacter.Length, text.IndexOf(endCharacter, System.StringComparison.Ordinal) -
                                           text.IndexOf(startCharacter,
                                               System.StringComparison.Ordinal) - startCharacter.Length);
        }
    }
}
