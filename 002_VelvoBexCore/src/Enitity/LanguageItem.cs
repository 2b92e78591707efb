/*
 * Pairs a language's display name with its English name; it holds data only.
 */
namespace VelvoBex.Core.Enitity
{
    public class LanguageItem
    {
        public string LanguageName { get; set; }
        public string LanguageEnglishName { get; set; }
    }
}
