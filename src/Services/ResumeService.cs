/*
 * Reads a resume file into normalized plain text and scores it with local rule checks. Extra
 * feedback or a whole new resume can come from a text-generation endpoint that must run on the
 * local machine. AnalyzeFileAsync chains ExtractText, Analyze and, when asked, AskLocalAiAsync,
 * then saves the combined payload through DatabaseService. GenerateResumeAsync asks the same
 * endpoint to write a resume and turns any failure into a bracketed offline template. The endpoint
 * URL and model name are read from database settings on every call.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Bratafen.HireRemote.Services;

public sealed class ResumeService
{
    /// <summary>
    /// Supplies the AI URL and model settings and stores each file analysis.
    /// </summary>
    private readonly DatabaseService _db;
    /// <summary>
    /// One client serves every AI request; a model slower than two minutes throws, and both callers
    /// catch that.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public ResumeService(DatabaseService db) => _db = db;

    /// <summary>
    /// Dispatch uses the lowercased extension, so "CV.PDF" is read as a PDF. TXT and MD come back
    /// raw, while the other formats are normalized.
    /// </summary>
    public string ExtractText(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Resume file was not found.", path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".txt" or ".md" => File.ReadAllText(path),
            ".rtf" => ExtractRtf(path),
            ".docx" => ExtractDocx(path),
            ".pdf" => ExtractPdf(path),
            _ => throw new NotSupportedException("Supported resume formats are PDF, DOCX, TXT, MD, and RTF.")
        };
    }

    /// <summary>
    /// The base of 35 plus every bonus adds up to exactly 100 (35+13+10+7+6+5+4+8+7+5). For
    /// example, a resume with no phone and over 1100 words scores 91, which rates "Excellent".
    /// </summary>
    public object Analyze(string text)
    {
        text = Normalize(text);
        // Checked after normalization, so whitespace runs count as one character.
        if (text.Length < 80) throw new ArgumentException("The resume does not contain enough readable text to analyze.");
        var lower = text.ToLowerInvariant();
        var tips = new List<string>();
        var strengths = new List<string>();
        var score = 35;
        // Markers are matched as substrings of the lowercased text, so "profile" inside "profiles"
        // counts. Any number of matches earns the points once.
        void AddSection(string name, string[] markers, int points, string missingTip)
        {
            if (markers.Any(m => lower.Contains(m))) { score += points; strengths.Add(name + " section detected."); }
            else tips.Add(missingTip);
        }
        AddSection("Experience", new[] { "experience", "employment", "work history", "professional history" }, 13, "Add a clearly labeled Experience section with recent roles in reverse chronological order.");
        AddSection("Skills", new[] { "skills", "technical skills", "core competencies", "technologies" }, 10, "Add a focused Skills/Core Competencies section using keywords relevant to the target role.");
        AddSection("Education", new[] { "education", "degree", "university", "college" }, 7, "Add an Education section, even if it is brief.");
        AddSection("Summary", new[] { "summary", "profile", "professional summary" }, 6, "Add a concise professional summary tailored to the role you want.");
        var hasEmail = Regex.IsMatch(text, @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase);
        // A separator is needed between the last two digit groups. "(555) 123-4567" matches, while
        // "5551234567" does not.
        var hasPhone = Regex.IsMatch(text, @"(?:\+?1[-.\s]?)?\(?\d{3}\)?[-.\s]\d{3}[-.\s]\d{4}");
        if (hasEmail) { score += 5; strengths.Add("Email contact information detected."); } else tips.Add("Include a professional email address near the top.");
        if (hasPhone) { score += 4; strengths.Add("Phone contact information detected."); } else tips.Add("Include a phone number near the top if appropriate for your search.");
        // Counts lines, not numbers: each line holding a standalone number counts once, so dated
        // lines such as "2019 – 2021" count too.
        var numericAchievements = Regex.Matches(text, @"(?m)^.*\b\d+(?:[.,]\d+)?%?\b.*$").Count;
        if (numericAchievements >= 3) { score += 8; strengths.Add("Multiple quantified accomplishments detected."); }
        else tips.Add("Quantify more accomplishments with percentages, dollar values, volumes, time saved, or risk reduced.");
        var actionWords = new[] { "led", "built", "created", "implemented", "reduced", "increased", "improved", "managed", "designed", "delivered", "secured", "automated", "optimized" };
        // Counts distinct verbs found as whole words, so five different verbs are needed.
        // Repeating one verb adds nothing.
        if (actionWords.Count(x => Regex.IsMatch(lower, $@"\b{Regex.Escape(x)}\b")) >= 5) { score += 7; strengths.Add("Strong action-oriented language detected."); }
        else tips.Add("Start more bullets with strong action verbs such as led, implemented, improved, automated, or delivered.");
        var wordCount = Regex.Matches(text, @"\b\w+\b").Count;
        // Both bounds are inclusive: 250 and 1100 words each earn the 5 points.
        if (wordCount is >= 250 and <= 1100) { score += 5; strengths.Add("Resume length is within a typical ATS-friendly range."); }
        else if (wordCount < 250) tips.Add("The resume may be too brief; add outcome-focused detail to recent roles.");
        else tips.Add("The resume is long; prioritize the most relevant 10–15 years and remove repetitive details.");
        // Only a run of four or more of these symbols in a row triggers the tip.
        if (Regex.IsMatch(text, @"[★◆►■●]{4,}")) tips.Add("Heavy decorative symbols can reduce ATS parsing quality; prefer simple bullets and headings.");
        if (lower.Contains("references available upon request")) tips.Add("Remove “References available upon request”; use the space for role-relevant accomplishments.");
        score = Math.Clamp(score, 0, 100);
        // Thresholds are checked from the top down, so 78 rates "Good" and 59 rates "Needs work".
        var rating = score >= 90 ? "Excellent" : score >= 80 ? "Strong" : score >= 70 ? "Good" : score >= 60 ? "Needs polish" : "Needs work";
        var keywords = ExtractKeywords(text, 18);
        return new { score, rating, wordCount, strengths, tips, keywords, note = "Core resume analysis runs locally. Optional AI assistance is used only when you enable AI feedback." };
    }

    /// <summary>
    /// Errors from extraction or analysis propagate and nothing is saved. Any failure in the AI
    /// step, cancellation included, only sets aiStatus to "ai_unavailable". The payload is saved
    /// either way.
    /// </summary>
    public async Task<object> AnalyzeFileAsync(string path, bool useLocalAi, string language = "en", CancellationToken ct = default)
    {
        var text = ExtractText(path);
        var baseAnalysis = Analyze(text);
        string? aiFeedback = null;
        string aiStatus = "not_requested";
        if (useLocalAi)
        {
            try
            {
                // Only the first 14,000 characters of the resume go to the model.
                var prompt = "You are a professional resume reviewer. Give concise ATS-friendly feedback with the 7 highest-impact improvements. Do not invent experience. Write the feedback in " + LanguageName(language) + ". Resume:\n\n" + Truncate(text, 14000);
                aiFeedback = await AskLocalAiAsync(prompt, ct);
                aiStatus = "ai_used";
            }
            catch (Exception)
            {
                aiStatus = "ai_unavailable";
            }
        }
        var payload = new { analysis = baseAnalysis, aiFeedback, aiStatus, source = Path.GetFileName(path) };
        // Stores the file name and full path with the serialized payload; the third argument is
        // passed empty.
        _db.SaveResume(Path.GetFileName(path), path, "", JsonSerializer.Serialize(payload));
        return payload;
    }

    /// <summary>
    /// Any exception from the AI call, including cancellation or a failed local-only check, returns
    /// the offline template instead of throwing. An empty prompt still throws before that.
    /// </summary>
    public async Task<object> GenerateResumeAsync(string prompt, string language = "en", CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(prompt)) throw new ArgumentException("Describe your background and the type of role you want.");
        try
        {
            var aiPrompt = "Create a professional ATS-friendly resume using only facts supplied by the user. Never invent employers, dates, degrees, certifications, metrics, or skills. If information is missing, use clear [ADD ...] placeholders. Return plain text with these sections: NAME/CONTACT, PROFESSIONAL SUMMARY, CORE SKILLS, PROFESSIONAL EXPERIENCE, EDUCATION, CERTIFICATIONS (if provided). Focus on remote-work readiness and measurable accomplishments where the user supplied measurements. Write the resume in " + LanguageName(language) + ". User information:\n\n" + prompt;
            var generated = await AskLocalAiAsync(aiPrompt, ct);
            return new { aiStatus = "private_ai", resume = generated, note = "Generated with HireRemote private AI assistance. Review all facts before submitting." };
        }
        catch (Exception)
        {
            var fallback = BuildTemplate(prompt);
            return new { aiStatus = "offline_template", resume = fallback, note = "Private AI assistance was unavailable, so HireRemote created a structured offline template instead." };
        }
    }

    public async Task<string> AskLocalAiAsync(string prompt, CancellationToken ct = default)
    {
        // Trimming the trailing slash keeps the URL built below from holding a double slash.
        var url = _db.GetSetting("ollamaUrl", "http://localhost:11434").TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new InvalidOperationException("Private AI service configuration is unavailable.");
        if (!uri.IsLoopback && !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Private AI service configuration failed the local-only privacy check.");
        var model = _db.GetSetting("ollamaModel", "llama3.2:3b");
        // With stream set to false, the reply is one JSON object rather than a stream of chunks.
        using var response = await _http.PostAsJsonAsync(url + "/api/generate", new { model, prompt, stream = false }, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The "response" property must be a JSON string; its text is trimmed before it is
        // returned.
        if (doc.RootElement.TryGetProperty("response", out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString()?.Trim() ?? "";
        throw new InvalidOperationException("Private AI assistance returned an unexpected response.");
    }

    /// <summary>
    /// Pages are read in order, and each page's text ends with a newline before the whole is
    /// normalized.
    /// </summary>
    private static string ExtractPdf(string path)
    {
        var builder = new StringBuilder();
        using (var pdf = PdfDocument.Open(path))
            foreach (var page in pdf.GetPages()) { builder.AppendLine(ContentOrderTextExtractor.GetText(page)); }
        return Normalize(builder.ToString());
    }

    /// <summary>
    /// Reads only the main document part. Elements are matched by local name, so the XML namespace
    /// does not matter. The text runs of each paragraph are joined with no separator, blank
    /// paragraphs are dropped, and the rest are joined by newlines.
    /// </summary>
    private static string ExtractDocx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("DOCX document.xml was not found.");
        using var stream = entry.Open();
        var xml = XDocument.Load(stream);
        var paragraphs = xml.Descendants().Where(e => e.Name.LocalName == "p").Select(p => string.Join("", p.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)).Trim()).Where(x => !string.IsNullOrWhiteSpace(x));
        return Normalize(string.Join("\n", paragraphs));
    }

    private static string ExtractRtf(string path)
    {
        var raw = File.ReadAllText(path);
        // Destination groups (font, colour and style tables, document info and "\*" groups) hold no
        // body text and are dropped whole, nested groups included.
        raw = Regex.Replace(raw, @"\{\\(?:\*\\[a-zA-Z]+|fonttbl|colortbl|stylesheet|info)(?>[^{}]+|\{(?<d>)|\}(?<-d>))*(?(d)(?!))\}", "");
        // "\par" and "\pard" each become a newline. The word boundary keeps "\parskip" from
        // matching.
        var stripped = Regex.Replace(raw, @"\\par[d]?\b", "\n", RegexOptions.IgnoreCase);
        // A hex escape becomes the character with that code point; for example, \'e9 becomes "é".
        stripped = Regex.Replace(stripped, @"\\'([0-9a-fA-F]{2})", m => { try { return ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString(); } catch { return ""; } });
        // Removes each remaining control word together with its optional signed number and one
        // trailing space, for example "\fs24 " or "\b0 ".
        stripped = Regex.Replace(stripped, @"\\[a-zA-Z]+-?\d* ?", "");
        return Normalize(stripped.Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\").Replace("{", "").Replace("}", ""));
    }

    /// <summary>
    /// For example, "a\r\n\r\n\r\n\tb" becomes "a\n\nb" with a space before the b, because only the
    /// two ends are trimmed.
    /// </summary>
    private static string Normalize(string text)
    {
        // HTML entities are decoded, so "&amp;" in any input format becomes "&"; a null input
        // becomes empty.
        text = System.Net.WebUtility.HtmlDecode(text ?? "");
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        text = Regex.Replace(text, @"[\t ]+", " ");
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        return text.Trim();
    }

    /// <summary>
    /// A token starts with a letter, has at least three characters, and may contain digits and + #
    /// . -, so "node.js" counts. Tokens are ranked by frequency, ties are sorted alphabetically,
    /// and stop words are skipped.
    /// </summary>
    private static IReadOnlyList<string> ExtractKeywords(string text, int max)
    {
        var stop = new HashSet<string>(new[] { "the", "and", "for", "with", "from", "that", "this", "have", "has", "was", "were", "are", "your", "you", "our", "their", "into", "using", "used", "work", "years", "team", "role", "job", "skills", "experience", "responsible" }, StringComparer.OrdinalIgnoreCase);
        return Regex.Matches(text.ToLowerInvariant(), @"\b[a-z][a-z0-9+#.-]{2,}\b").Select(m => m.Value).Where(w => !stop.Contains(w) && !int.TryParse(w, out _)).GroupBy(w => w).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(max).Select(g => g.Key).ToList();
    }

    /// <summary>
    /// A null, empty or unknown code falls back to English.
    /// </summary>
    private static string LanguageName(string language) => language?.Trim().ToLowerInvariant() switch
    {
        "es" => "Spanish",
        "fr" => "French",
        "de" => "German",
        "it" => "Italian",
        "pt" => "Portuguese",
        _ => "English"
    };

    /// <summary>
    /// The marker is added after the cut, so the result can be longer than max.
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..max] + "\n[truncated]";

    private static string BuildTemplate(string prompt)
    {
        // The user's prompt is placed into the template unchanged, under the targeting notes
        // heading.
        return "[YOUR NAME]\n[City, State] | [Phone] | [Professional Email] | [LinkedIn/Portfolio]\n\nPROFESSIONAL SUMMARY\n[2–4 lines describing your target role, years of relevant experience, strongest specialties, and remote-work strengths.]\n\nCORE SKILLS\n• [Skill] • [Skill] • [Skill] • [Tool/Technology] • [Domain]\n\nPROFESSIONAL EXPERIENCE\n[EMPLOYER] — [Job Title] | [Location/Remote] | [Month Year – Month Year]\n• [Action verb] [what you did], resulting in [measurable result].\n• [Action verb] [scope/technology/process] to [business/security/customer outcome].\n• [Action verb] [cross-functional or remote collaboration accomplishment].\n\n[EMPLOYER] — [Job Title] | [Location/Remote] | [Month Year – Month Year]\n• [Accomplishment]\n• [Accomplishment]\n\nEDUCATION\n[Degree] — [School], [Location] | [Year]\n\nCERTIFICATIONS\n[Certification] | [Year]\n\nTARGETING NOTES PROVIDED TO HIREREMOTE\n" + prompt + "\n\nReplace every bracketed placeholder with verified facts before applying.";
    }
}
