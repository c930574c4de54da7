// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
namespace Aves.Net.Tools.SDK.Core.ExtensionMethods
{
    public static class StringExtensions
    {
        public static string GetNotNull(this string value)
        {
            return value ?? string.Empty;
        }

        public static bool IsNullOrWhitespaces(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
