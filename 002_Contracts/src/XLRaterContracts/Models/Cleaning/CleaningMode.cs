/*
 * Two modes; Preview is the zero value, so it is the default.
 */
namespace XLRaterContracts.Models.Cleaning
{
    public enum CleaningMode
    {
        Preview,
        Apply,
    }
}
