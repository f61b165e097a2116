/*
 * Carries one resume-studio request: name, target role, seniority, style, page count, job
 * description, source resume path, a profile-use flag and a language code.
 */
namespace Bratafen.HireRemote.Services;

public sealed class ResumeStudioRequest
{
    public string Name { get; set; } = "";
    public string TargetRole { get; set; } = "";
    public string Seniority { get; set; } = "Mid-level";
    public string Style { get; set; } = "Modern ATS";
    public int PageCount { get; set; } = 1;
    public string JobDescription { get; set; } = "";
    public string SourceResumePath { get; set; } = "";
    public bool UseApplicationProfile { get; set; } = true;
    public string Language { get; set; } = "en";
}
