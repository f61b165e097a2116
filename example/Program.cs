// Uses the library as the application does: storage, the licence or free-trial gate, a job sync,
// and with a résumé file and a target role, the analysis, the profile and an exported résumé.
using System.Text.Json;
using Bratafen.HireRemote.Services;

// The database is initialized before any service reads settings or tables from it. The studio gets
// its own Initialize call only after it is wired to the résumé and profile services.
var db = new DatabaseService();
db.Initialize();
var resumes = new ResumeService(db);
var profiles = new ApplicationProfileService(db);
var studio = new ResumeStudioService(db, resumes, profiles);
studio.Initialize();

var licence = new LicenseService(db).GetState();
var trials = new TrialService();
var trial = trials.GetState();
// A trial is started only when no licence is active and the trial is still available, so an
// activated copy never uses up the trial.
if (!licence.IsActivated && trial.IsAvailable) trial = trials.Start();
Console.WriteLine($"Licence: {licence.Status}. Free trial: {trial.Status}, {trial.RemainingSeconds} s left.");
// Exit code 1 tells the caller the gate refused. Everything below runs only with a licence or a
// running trial.
if (!licence.IsActivated && !trial.IsActive)
{
    Console.WriteLine("No licence is active and the free trial is over.");
    return 1;
}

var sync = await new JobAggregatorService(db, new SecurityService()).SyncAsync();
Console.WriteLine("Sync: " + JsonSerializer.Serialize(sync));
foreach (var job in db.GetJobs("All", null, 10))
    Console.WriteLine($"  [{job.SecurityLabel}] {job.Title} - {job.Company} ({job.Location}, {job.Source})");

// The analysis, profile and export steps need two arguments: the résumé path and the target role.
// With fewer, the run ends after the sync with exit code 0.
if (args.Length < 2) return 0;
// SerializeToElement turns the analysis result into JSON, so its score, rating and tips are read
// by their lower-case property names.
var analysis = JsonSerializer.SerializeToElement(resumes.Analyze(resumes.ExtractText(args[0])));
Console.WriteLine($"Résumé score: {analysis.GetProperty("score")} ({analysis.GetProperty("rating")})");
foreach (var tip in analysis.GetProperty("tips").EnumerateArray()) Console.WriteLine("  Tip: " + tip);

// Saving the current profile with args[0] attaches the résumé file before the build, whose request
// names only the role.
profiles.Save(profiles.Get(), args[0]);
var resume = await studio.BuildAsync(new ResumeStudioRequest { TargetRole = args[1] });
Console.WriteLine($"Built \"{resume.Name}\", ATS score {resume.AtsScore}.");
Console.WriteLine("PDF: " + studio.ExportPdf(resume, Path.GetFullPath("resume.pdf")));
Console.WriteLine("DOCX: " + studio.ExportDocx(resume, Path.GetFullPath("resume.docx")));
return 0;
