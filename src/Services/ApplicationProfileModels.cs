/*
 * Two shapes for one applicant profile. A mutable class with settable fields and empty-string
 * defaults sits beside an immutable positional record that carries the same fields plus a
 * resume-presence flag and an update timestamp string.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Bratafen.HireRemote.Services;

/// <summary>
/// Every string property starts as "", so a freshly constructed instance has no null strings unless
/// a caller assigns one.
/// </summary>
public sealed class ApplicationProfileData
{
    public string ResumeName { get; set; } = "";
    public string CoverLetterTemplate { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Country { get; set; } = "";
    public string CityState { get; set; } = "";
    public string Address { get; set; } = "";
    public string LinkedIn { get; set; } = "";
    public string GitHub { get; set; } = "";
    public string Portfolio { get; set; } = "";
    public string CurrentEmployer { get; set; } = "";
    public string CurrentTitle { get; set; } = "";
    public string EmploymentHistory { get; set; } = "";
    public string Education { get; set; } = "";
    public string Certifications { get; set; } = "";
    public string Skills { get; set; } = "";
    /// <summary>
    /// Kept as text, so nothing here checks that the value is numeric.
    /// </summary>
    public string YearsOfExperience { get; set; } = "";
    public string WorkAuthorization { get; set; } = "";
    /// <summary>
    /// Nullable so that "not answered" (null) stays distinct from an explicit "no" (false); the
    /// same applies to WillingToRelocate.
    /// </summary>
    public bool? RequireSponsorship { get; set; }
    public bool? WillingToRelocate { get; set; }
    public string DesiredSalary { get; set; } = "";
    public string EarliestStartDate { get; set; } = "";
    public string RemoteWorkPreference { get; set; } = "";
    public string PreferredJobTitles { get; set; } = "";
    public string PreferredIndustries { get; set; } = "";
}

/// <summary>
/// As a record, two views compare equal only when every positional value matches, UpdatedAt
/// included. HasResume is its own value and is not derived from ResumeName here.
/// </summary>
public sealed record ApplicationProfileView(
    bool HasResume,
    string ResumeName,
    string CoverLetterTemplate,
    string FullName,
    string Email,
    string Phone,
    string Country,
    string CityState,
    string Address,
    string LinkedIn,
    string GitHub,
    string Portfolio,
    string CurrentEmployer,
    string CurrentTitle,
    string EmploymentHistory,
    string Education,
    string Certifications,
    string Skills,
    string YearsOfExperience,
    string WorkAuthorization,
    bool? RequireSponsorship,
    bool? WillingToRelocate,
    string DesiredSalary,
    string EarliestStartDate,
    string RemoteWorkPreference,
    string PreferredJobTitles,
    string PreferredIndustries,
    string UpdatedAt);
