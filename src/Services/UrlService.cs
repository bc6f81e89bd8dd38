/*
 * Turns address-bar text into a URL: a 4 to 8 digit code goes to a fixed short-code host, http or
 * https URLs pass through, dotted text without spaces gets https, and anything else becomes a web
 * search.
 */
using System.Text.RegularExpressions;
namespace RenraLio.Services;
public static class UrlService
{
    public static string Normalize(string input)
    {
        input = input.Trim();
        if (Regex.IsMatch(input, @"^\d{4,8}$")) return "https://go.aftvnews.com/" + input;
        if (Uri.TryCreate(input, UriKind.Absolute, out var u) && (u.Scheme=="http" || u.Scheme=="https")) return u.ToString();
        if (input.Contains('.') && !input.Contains(' ')) return "https://" + input;
        return "https://www.google.com/search?q=" + Uri.EscapeDataString(input);
    }
}
