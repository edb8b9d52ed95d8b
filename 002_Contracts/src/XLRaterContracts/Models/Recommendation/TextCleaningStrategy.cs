/*
 * Text-cleaning names in lowercase or snake_case form, unlike the PascalCase values of the sibling
 * constant classes.
 */
namespace XLRaterContracts.Models.Recommendation
{
    public static class TextCleaningStrategy
    {
        public const string TrimProperCase = "trim_propercase";
        public const string LowerCase      = "lowercase";
        public const string UpperCase      = "uppercase";
        public const string SnakeCase      = "snake_case";
    }
}
