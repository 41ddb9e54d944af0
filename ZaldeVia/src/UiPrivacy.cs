using System.Text.RegularExpressions;

namespace ZaldeVia
{
    /// <summary>
    /// Redacts network addresses from text the window shows or copies (run log, notices, errors),
    /// so that a screenshot or a pasted diagnostic does not reveal a line's server.
    /// </summary>
    internal static class UiPrivacy
    {
        internal const string Placeholder = "[网络地址]";

        // An IPv4 address with an optional port. The lookarounds keep it from matching inside a
        // longer dotted or alphanumeric run, so names such as KR-PC01 and three-part versions such as
        // 1.5.0 pass unchanged. A four-part release version is an address by form; update text is
        // therefore shown without this filter.
        static readonly Regex Ipv4 = new Regex(
            @"(?<![\w.])(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(?::\d{1,5})?(?![\w.])",
            RegexOptions.CultureInvariant);

        // A bracketed IPv6 address, the form WireGuard endpoints use, with an optional port.
        static readonly Regex Ipv6 = new Regex(@"\[[0-9A-Fa-f:.%]*:[0-9A-Fa-f:.%]*\](?::\d{1,5})?", RegexOptions.CultureInvariant);

        internal static string Text(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return Ipv6.Replace(Ipv4.Replace(text, Placeholder), Placeholder);
        }
    }
}
