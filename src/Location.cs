/*
 * Parses module/page:account navigation text into a Location and prints it back, URL-decoding the
 * account on parse and URL-encoding it on print.
 */
namespace Zalvavio;
public sealed partial class MainWindow {
    public sealed record Location(string Module, string Page, string? Account = null) {
        public static Location Parse(string text) {
            var slash = text.IndexOf('/');
            var module = slash < 0 ? text : text[..slash];
            var rest = slash < 0 ? "" : text[(slash + 1)..];
            var colon = rest.IndexOf(':');
            // "data/register:a%20b" gives (data, register, "a b"); text without a slash becomes
            // the module with an empty page.
            return colon < 0
                ? new(module, rest)
                : new(module, rest[..colon], System.Net.WebUtility.UrlDecode(rest[(colon + 1)..]));
        }

        public override string ToString() => Module + "/" + Page
            + (Account is { Length: > 0 } ? ":" + System.Net.WebUtility.UrlEncode(Account) : "");
    }
}
