/*
 * Scores a job URL from 0 to 100 by starting at 40 and adding or subtracting fixed amounts for
 * scheme, host, credential and port signals, then maps the clamped score to a trust level and
 * summary text. Each adjustment appends a readable reason, and the score, level, HTTPS flag, host,
 * summary and reasons are returned together in one SecurityAssessment.
 */
using Bratafen.HireRemote.Models;

namespace Bratafen.HireRemote.Services;

public sealed class SecurityService
{
    /// <summary>
    /// Matched against the whole host, so subdomains other than the listed www forms get no bonus.
    /// </summary>
    private static readonly HashSet<string> TrustedAggregatorHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "himalayas.app", "www.himalayas.app", "jobicy.com", "www.jobicy.com",
        "arbeitnow.com", "www.arbeitnow.com", "arbeitnow.co.uk", "www.arbeitnow.co.uk",
        "weworkremotely.com", "www.weworkremotely.com", "remotive.com", "www.remotive.com",
        "remoteok.com", "www.remoteok.com", "remotejobs.org", "www.remotejobs.org"
    };
    private static readonly string[] SuspiciousHostTokens = ["telegram", "whatsapp", "giftcard", "crypto-pay", "payroll-setup", "onboarding-payment", "job-offer-now"];
    private static readonly HashSet<string> ShortenerHosts = new(StringComparer.OrdinalIgnoreCase) { "bit.ly", "tinyurl.com", "t.co", "goo.gl", "rb.gy", "cutt.ly", "is.gd" };

    public SecurityAssessment Assess(string url, string source = "")
    {
        List<string> reasons = [];
        // Relative, malformed and non-web URLs (such as ftp) stop here with score 0 and level
        // Blocked, skipping every other check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
            return new SecurityAssessment(0, "Blocked", false, "", "Invalid or unsupported job URL.", ["URL format is not a supported web address."]);

        int score = 40;
        bool https = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        if (https) { score += 25; reasons.Add("HTTPS encryption detected."); }
        else { score -= 30; reasons.Add("Connection is not HTTPS."); }

        // IdnHost gives the punycode form of internationalized names, which is what lets the xn--
        // check below catch them.
        string host = uri.IdnHost.ToLowerInvariant();
        if (TrustedAggregatorHosts.Contains(host)) { score += 20; reasons.Add("Known job-source domain."); }
        else reasons.Add("Destination is an external employer or ATS domain.");

        if (ShortenerHosts.Contains(host)) { score -= 35; reasons.Add("URL shortener detected; destination is obscured."); }
        if (SuspiciousHostTokens.Any(t => host.Contains(t, StringComparison.OrdinalIgnoreCase))) { score -= 35; reasons.Add("Suspicious recruiting/payment wording found in hostname."); }
        if (uri.UserInfo.Length > 0) { score -= 25; reasons.Add("URL contains embedded credentials/user information."); }
        if (host.Contains("xn--", StringComparison.OrdinalIgnoreCase)) { score -= 15; reasons.Add("Internationalized/punycode hostname detected; review carefully."); }
        // Uri fills in the scheme's default port, so a URL without an explicit port passes, while
        // any other port costs 8.
        if (uri.Port is not 80 and not 443) { score -= 8; reasons.Add("Non-standard web port detected."); }
        if (!string.IsNullOrWhiteSpace(source)) reasons.Add($"Listing source: {source}.");

        // The best case is 40+25+20 = 85, so only an https link to a listed host on port 80 or 443
        // reaches Bratafen Checked; an https link to an unlisted host scores 65 (Review), and
        // plain http to a listed host scores 30 (High Risk).
        score = Math.Clamp(score, 0, 100);
        string level = score >= 85 ? "Bratafen Checked" : score >= 70 ? "Checked" : score >= 50 ? "Review" : "High Risk";
        // Arms must match the level strings above exactly, or they fall through to the cautious
        // default.
        string summary = level switch
        {
            "Bratafen Checked" => "Automated URL and source checks found no obvious warning signs.",
            "Checked" => "Automated checks are favorable, but verify the employer before sharing sensitive information.",
            "Review" => "Some trust signals are missing. Review the employer and domain before applying.",
            _ => "The link has warning signs and should be treated cautiously."
        };
        return new SecurityAssessment(score, level, https, host, summary, reasons);
    }
}
