// Stand-in for the maker's TELTATRO.Common package (not served by any registry): string helpers.
namespace TELTATRO.Common.OtherExtensions;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
