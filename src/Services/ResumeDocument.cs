/*
 * Holds one stored resume: its id and ATS score, layout choices, the text of each section, a cover
 * letter, matched and missing keyword lists, and the facts and job description it came from. Every
 * string starts at a default value, never null, and both lists start empty.
 */
namespace Bratafen.HireRemote.Services;

public sealed class ResumeDocument
{
    public long Id { get; set; }
    public int AtsScore { get; set; }
    public string Name { get; set; } = "Resume";
    public string Template { get; set; } = "modern";
    public string TargetRole { get; set; } = "";
    public string Seniority { get; set; } = "";
    public int PageCount { get; set; } = 1;
    public string Language { get; set; } = "en";
    public string Contact { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Skills { get; set; } = "";
    public string Experience { get; set; } = "";
    public string Education { get; set; } = "";
    public string Certifications { get; set; } = "";
    public string Projects { get; set; } = "";
    public string CoverLetter { get; set; } = "";
    public string CoverLetterTemplate { get; set; } = "";
    public List<string> MatchedKeywords { get; set; } = new();
    public List<string> MissingKeywords { get; set; } = new();
    public string SourceFacts { get; set; } = "";
    public string JobDescription { get; set; } = "";
    /// <summary>
    /// The timestamps are plain strings; nothing here parses or formats them.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
