/*
 * Keeps one job-application profile per Windows user. Its JSON is encrypted with DPAPI under the
 * current user and stored as base64 in row id=1 of the application_profile table, while the résumé
 * is a separate DPAPI-encrypted file under local app data. Get decrypts the row and falls back to
 * an empty profile on any failure. Save reads the old profile, normalizes the new one, may replace
 * the résumé file, then upserts the row. CreateTemporaryResumeFile writes a decrypted résumé copy
 * into the Temp folder, and DeleteTemporaryFile removes such copies but refuses paths outside that
 * folder.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bratafen.HireRemote.Services
{
    public sealed class ApplicationProfileService
    {
        private readonly DatabaseService _db;
        private readonly string _profileRoot;
        private readonly string _resumeCipherPath;
        private readonly string _tempRoot;
        /// <summary>
        /// The profile row and the résumé file use different entropy values, so a blob protected
        /// for one cannot be unprotected with the other's entropy. Changing either string makes
        /// data already stored undecryptable.
        /// </summary>
        private static readonly byte[] ProfileEntropy = Encoding.UTF8.GetBytes("Bratafen.HireRemote.ApplicationProfile.v1");
        private static readonly byte[] ResumeEntropy = Encoding.UTF8.GetBytes("Bratafen.HireRemote.ApplicationProfile.Resume.v1");

        /// <summary>
        /// Both folders are created here, so later writes can assume they exist; the résumé path is
        /// fixed, so only one résumé file exists.
        /// </summary>
        public ApplicationProfileService(DatabaseService db)
        {
            _db = db;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratafen", "HireRemote");
            _profileRoot = Path.Combine(root, "Profile");
            _tempRoot = Path.Combine(root, "Temp");
            Directory.CreateDirectory(_profileRoot);
            Directory.CreateDirectory(_tempRoot);
            _resumeCipherPath = Path.Combine(_profileRoot, ".resume.bin");
        }

        /// <summary>
        /// Returns an empty profile, not null, when the row is missing or blank, is not valid
        /// base64, cannot be decrypted by this user, or is not valid JSON; callers cannot tell
        /// these cases apart.
        /// </summary>
        public ApplicationProfileData Get()
        {
            using var c = _db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT profile_cipher FROM application_profile WHERE id=1 LIMIT 1;";
            var protectedPayload = cmd.ExecuteScalar()?.ToString();
            if (string.IsNullOrWhiteSpace(protectedPayload)) return new ApplicationProfileData();
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedPayload), ProfileEntropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<ApplicationProfileData>(bytes, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new ApplicationProfileData();
            }
            catch { return new ApplicationProfileData(); }
        }

        /// <summary>
        /// Get opens its own connection, so the profile and the timestamp come from two separate
        /// queries; updated is empty when no row exists.
        /// </summary>
        public ApplicationProfileView GetPublic()
        {
            var p = Get();
            using var c = _db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT updated_at FROM application_profile WHERE id=1 LIMIT 1;";
            var updated = cmd.ExecuteScalar()?.ToString() ?? "";
            return ToView(p, updated);
        }

        /// <summary>
        /// SaveResume throws for a missing file, a wrong extension or a file over 10 MB before the
        /// database write happens, so in those cases the stored row stays unchanged.
        /// </summary>
        public ApplicationProfileView Save(ApplicationProfileData profile, string? newResumePath = null)
        {
            var existing = Get();
            Normalize(profile);
            // Normalize has already run, so the ResumeName that SaveResume sets is the raw file
            // name. Without a new file, a blank name inherits the stored one, and a non-blank name
            // from the caller is kept as given.
            if (!string.IsNullOrWhiteSpace(newResumePath)) SaveResume(newResumePath, profile);
            else if (string.IsNullOrWhiteSpace(profile.ResumeName)) profile.ResumeName = existing.ResumeName;

            var bytes = JsonSerializer.SerializeToUtf8Bytes(profile, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var encrypted = Convert.ToBase64String(ProtectedData.Protect(bytes, ProfileEntropy, DataProtectionScope.CurrentUser));
            // This round-trip UTC string is both stored and returned in the view, so the caller
            // sees exactly the persisted value.
            var updated = DateTimeOffset.UtcNow.ToString("O");
            using var c = _db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"
INSERT INTO application_profile(id,profile_cipher,updated_at)
VALUES(1,$cipher,$updated)
ON CONFLICT(id) DO UPDATE SET profile_cipher=excluded.profile_cipher, updated_at=excluded.updated_at;";
            cmd.Parameters.AddWithValue("$cipher", encrypted);
            cmd.Parameters.AddWithValue("$updated", updated);
            cmd.ExecuteNonQuery();
            return ToView(profile, updated);
        }

        /// <summary>
        /// Returns null when no résumé name is recorded, the encrypted file is absent, or
        /// decryption or writing fails. Each call writes a new, uniquely named plaintext file that
        /// DeleteTemporaryFile can remove.
        /// </summary>
        public string? CreateTemporaryResumeFile()
        {
            var profile = Get();
            if (string.IsNullOrWhiteSpace(profile.ResumeName) || !File.Exists(_resumeCipherPath)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(_resumeCipherPath);
                var plain = ProtectedData.Unprotect(encrypted, ResumeEntropy, DataProtectionScope.CurrentUser);
                var extension = Path.GetExtension(profile.ResumeName);
                // The extension comes from the stored name: 'cv.docx' gives '.docx'. A missing
                // extension, or one longer than ten characters including the dot, becomes '.pdf'.
                if (string.IsNullOrWhiteSpace(extension) || extension.Length > 10) extension = ".pdf";
                var tmp = Path.Combine(_tempRoot, $"hireremote-resume-{Guid.NewGuid():N}{extension}");
                File.WriteAllBytes(tmp, plain);
                return tmp;
            }
            catch { return null; }
        }

        public void DeleteTemporaryFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var full = Path.GetFullPath(path);
                // The appended separator keeps a sibling folder such as 'TempOld' from passing the
                // prefix test. GetFullPath resolves '..' segments before the check, and case is
                // ignored.
                var root = Path.GetFullPath(_tempRoot) + Path.DirectorySeparatorChar;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full)) File.Delete(full);
            }
            catch { }
        }

        /// <summary>
        /// Existence, extension and size are all checked before anything is written, so a rejected
        /// file leaves the previous encrypted résumé in place.
        /// </summary>
        private void SaveResume(string sourcePath, ApplicationProfileData profile)
        {
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("The selected resume could not be found.", sourcePath);
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (ext is not ".pdf" and not ".docx" and not ".txt" and not ".md" and not ".rtf")
                throw new InvalidDataException("Resume must be PDF, DOCX, TXT, MD, or RTF.");
            var info = new FileInfo(sourcePath);
            // 10 * 1024 * 1024 is 10,485,760 bytes; a file of exactly that size is accepted.
            if (info.Length > 10 * 1024 * 1024) throw new InvalidDataException("Resume must be 10 MB or smaller.");
            var encrypted = ProtectedData.Protect(File.ReadAllBytes(sourcePath), ResumeEntropy, DataProtectionScope.CurrentUser);
            // This overwrites the single stored résumé, so only one résumé is kept at a time.
            // The hidden mark set below is cleared first, as Windows refuses to overwrite a hidden file.
            if (File.Exists(_resumeCipherPath)) File.SetAttributes(_resumeCipherPath, File.GetAttributes(_resumeCipherPath) & ~FileAttributes.Hidden);
            File.WriteAllBytes(_resumeCipherPath, encrypted);
            try { File.SetAttributes(_resumeCipherPath, File.GetAttributes(_resumeCipherPath) | FileAttributes.Hidden); } catch { }
            // Only the file name is kept; for example, 'C:\Docs\cv.pdf' gives 'cv.pdf'.
            profile.ResumeName = Path.GetFileName(sourcePath);
        }

        /// <summary>
        /// The first view argument is true only when the encrypted résumé file exists and a résumé
        /// name is set. The path is rebuilt here because the method is static, and it matches the
        /// one the constructor builds.
        /// </summary>
        private static ApplicationProfileView ToView(ApplicationProfileData p, string updated)
        {
            var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratafen", "HireRemote", "Profile");
            return new ApplicationProfileView(
                File.Exists(Path.Combine(profileRoot, ".resume.bin")) && !string.IsNullOrWhiteSpace(p.ResumeName),
                p.ResumeName, p.CoverLetterTemplate, p.FullName, p.Email, p.Phone, p.Country, p.CityState, p.Address,
                p.LinkedIn, p.GitHub, p.Portfolio, p.CurrentEmployer, p.CurrentTitle, p.EmploymentHistory, p.Education,
                p.Certifications, p.Skills, p.YearsOfExperience, p.WorkAuthorization, p.RequireSponsorship,
                p.WillingToRelocate, p.DesiredSalary, p.EarliestStartDate, p.RemoteWorkPreference,
                p.PreferredJobTitles, p.PreferredIndustries, updated);
        }

        /// <summary>
        /// Trims every text field, caps it at a per-field length and turns nulls into empty
        /// strings; RequireSponsorship and WillingToRelocate are left untouched.
        /// </summary>
        private static void Normalize(ApplicationProfileData p)
        {
            p.ResumeName = Clean(p.ResumeName, 260); p.CoverLetterTemplate = Clean(p.CoverLetterTemplate, 12000);
            p.FullName = Clean(p.FullName, 200); p.Email = Clean(p.Email, 320); p.Phone = Clean(p.Phone, 100);
            p.Country = Clean(p.Country, 160); p.CityState = Clean(p.CityState, 200); p.Address = Clean(p.Address, 400);
            p.LinkedIn = Clean(p.LinkedIn, 500); p.GitHub = Clean(p.GitHub, 500); p.Portfolio = Clean(p.Portfolio, 500);
            p.CurrentEmployer = Clean(p.CurrentEmployer, 250); p.CurrentTitle = Clean(p.CurrentTitle, 250);
            p.EmploymentHistory = Clean(p.EmploymentHistory, 20000); p.Education = Clean(p.Education, 12000);
            p.Certifications = Clean(p.Certifications, 8000); p.Skills = Clean(p.Skills, 8000);
            p.YearsOfExperience = Clean(p.YearsOfExperience, 50); p.WorkAuthorization = Clean(p.WorkAuthorization, 500);
            p.DesiredSalary = Clean(p.DesiredSalary, 100); p.EarliestStartDate = Clean(p.EarliestStartDate, 80);
            p.RemoteWorkPreference = Clean(p.RemoteWorkPreference, 80); p.PreferredJobTitles = Clean(p.PreferredJobTitles, 3000);
            p.PreferredIndustries = Clean(p.PreferredIndustries, 3000);
        }

        private static string Clean(string? value, int max)
        {
            var trimmed = (value ?? "").Trim();
            // For example, '  Ann  ' with max 200 gives 'Ann', and a 300-character value with max
            // 260 keeps its first 260 characters.
            return trimmed.Length <= max ? trimmed : trimmed[..max];
        }
    }
}
