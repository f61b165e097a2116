/*
 * Builds resumes from the user's Application Profile and uploaded resume text, has a local AI
 * model draft each section, stores the results in a SQLite table, and exports them to DOCX or PDF.
 * A build gathers verified facts first, then generates six sections at once. For each section it
 * computes a local fallback parsed from the same facts, asks the model for a draft, runs a second
 * fact-check pass, and falls back when the output looks unusable. The rewrite, bullet and
 * cover-letter helpers each send one prompt and return unchanged or template text if the model
 * call fails. Rows are stored as DPAPI-protected JSON, and Initialize must run first so the table
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Wd=DocumentFormat.OpenXml.Wordprocessing;
namespace Bratafen.HireRemote.Services;
/// <summary>Builds, revises, saves, and exports ATS resumes through the local AI model.</summary>
public sealed class ResumeStudioService
{
 /// <summary>
 /// The serializer uses Web defaults, which write camelCase names and read property names
 /// case-insensitively. The same options are used for both storing and reading rows, so stored
 /// documents round-trip.
 /// </summary>
 private readonly DatabaseService _db;private readonly ResumeService _resume;private readonly ApplicationProfileService _profiles;private readonly JsonSerializerOptions _json=new(JsonSerializerDefaults.Web){WriteIndented=false};
 public ResumeStudioService(DatabaseService db,ResumeService resume,ApplicationProfileService profiles){_db=db;_resume=resume;_profiles=profiles;}
 /// <summary>
 /// Creates the library table and its index if they are missing, so it can run on every start-up.
 /// List, Get, Save and Delete all assume the table exists. The descending index on updated_at
 /// serves List's newest-first ordering.
 /// </summary>
 public void Initialize()
 {using var c=_db.Open();using var cmd=c.CreateCommand();cmd.CommandText="""
CREATE TABLE IF NOT EXISTS resume_library(
 id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL,resume_json TEXT NOT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS idx_resume_library_updated ON resume_library(updated_at DESC);
""";cmd.ExecuteNonQuery();}

 /// <summary>
 /// Blank TargetRole throws. Facts are built from the profile (when enabled) and any uploaded
 /// resume, and the combined fact text must be at least 40 characters. Sections are generated
 /// concurrently; the document is then scored and inserted as a new row, which sets its Id.
 /// </summary>
 public async Task<ResumeDocument> BuildAsync(ResumeStudioRequest req,CancellationToken ct=default)
 {
  if(string.IsNullOrWhiteSpace(req.TargetRole))throw new ArgumentException("Enter the job title you are targeting.");
  // Any page count other than 2 is forced to 1, so 0, 3 or negative values all become a one-page
  // target. When the profile is not used, an empty profile object keeps BuildFacts and
  // BuildContact free of null checks.
  req.PageCount=req.PageCount==2?2:1; var p=req.UseApplicationProfile?_profiles.Get():new ApplicationProfileData(); var sources=new List<string>();
  // The profile is written to a temporary resume file only so that ExtractText can read it. The
  // finally block deletes that file even if extraction of either source throws.
  string? temp=null; try{ if(req.UseApplicationProfile){temp=_profiles.CreateTemporaryResumeFile(); if(!string.IsNullOrWhiteSpace(temp))sources.Add(_resume.ExtractText(temp));} if(!string.IsNullOrWhiteSpace(req.SourceResumePath))sources.Add(_resume.ExtractText(req.SourceResumePath)); } finally{_profiles.DeleteTemporaryFile(temp);}
  // Identical texts are dropped with an ordinal comparison. If the uploaded file matches the
  // profile-generated one exactly, the resume text appears only once in the facts.
  var existing=string.Join("\n\n",sources.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal));
  // The 40-character check runs on the full fact text, so a lone name and email may not be enough
  // to pass.
  var facts=BuildFacts(p,existing); if(facts.Length<40)throw new ArgumentException("Add information to your Application Profile or upload an existing resume before building a resume.");
  // Stored facts and the job description are capped at 24000 and 18000 characters. Later prompts
  // trim them further to fit each request. Both timestamps are round-trip ISO 8601 UTC strings,
  // which sort correctly as text in the updated_at index.
  var doc=new ResumeDocument{Name=string.IsNullOrWhiteSpace(req.Name)?req.TargetRole+" Resume":req.Name.Trim(),Template=NormalizeTemplate(req.Style),TargetRole=req.TargetRole.Trim(),Seniority=req.Seniority.Trim(),PageCount=req.PageCount,Language=NormalizeLanguage(req.Language),Contact=BuildContact(p,existing),SourceFacts=Limit(facts,24000),JobDescription=Limit(req.JobDescription,18000),CoverLetterTemplate=req.UseApplicationProfile?Limit(p.CoverLetterTemplate,12000):"",CreatedAt=DateTimeOffset.UtcNow.ToString("O"),UpdatedAt=DateTimeOffset.UtcNow.ToString("O")};
   // The six tasks run in parallel and are not dependent on each other. Each one gets its own
   // section-specific rules on top of the shared fact rule in GenerateSectionAsync.
   var summaryTask=GenerateSectionAsync("professional summary",facts,req,"Write 2-4 concise sentences. Use only verified facts. Do not invent metrics, employers, skills, credentials, dates, or responsibilities.",ct);
  var skillsTask=GenerateSectionAsync("skills",facts,req,"Return a concise comma-separated list of skills explicitly present in the verified facts. Prioritize skills relevant to the target job. Do not add skills not present in the facts.",ct);
  var experienceTask=GenerateSectionAsync("professional experience",facts,req,"Preserve every employer, job title, and date exactly as supplied. Improve wording into ATS-friendly accomplishment bullets. Never add a metric unless the source facts contain that metric. If a detail is unclear, omit it rather than guess.",ct);
  var educationTask=GenerateSectionAsync("education",facts,req,"Format only education facts that were supplied. Never invent a school, degree, field, date, GPA, or honors.",ct);
  var certificationsTask=GenerateSectionAsync("certifications",facts,req,"Format only certifications explicitly supplied. Never invent certifications, issuers, IDs, or dates.",ct);
  var projectsTask=GenerateSectionAsync("projects",facts,req,"Include projects only when a project is explicitly present in the verified facts. Otherwise return an empty string. Never invent a project.",ct);
  // GenerateSectionAsync catches every exception, including cancellation, and returns its
  // fallback. WhenAll therefore completes, and the Result reads below do not block.
  await Task.WhenAll(summaryTask,skillsTask,experienceTask,educationTask,certificationsTask,projectsTask);
  doc.Summary=summaryTask.Result; doc.Skills=skillsTask.Result; doc.Experience=experienceTask.Result; doc.Education=educationTask.Result; doc.Certifications=certificationsTask.Result; doc.Projects=projectsTask.Result;
  // The ATS score is calculated before Save so that the stored JSON already contains the score and
  // keyword lists.
  RecalculateAts(doc);Save(doc);return doc;
 }
 /// <summary>
 /// Returns an anonymous object with text and message. Unknown or null modes fall back to a plain
 /// rewrite. An unknown section name reads as empty through GetSection and returns early without
 /// calling the model.
 /// </summary>
 public async Task<object> RewriteSectionAsync(ResumeDocument doc,string section,string mode,CancellationToken ct=default)
 {
  var current=GetSection(doc,section);if(string.IsNullOrWhiteSpace(current))return new{text="",message="This section is empty."};
  var instruction=(mode??"rewrite").Trim().ToLowerInvariant()switch{"shorten"=>"Make it more concise while preserving every fact.","strengthen"=>"Strengthen the wording with action-oriented, ATS-friendly language while preserving every fact. Do not invent metrics.","regenerate"=>"Regenerate the section from the verified source facts, preserving only facts that are explicitly supported.",_=>"Rewrite for clarity and professional impact while preserving every fact."};
  var prompt=$"You are editing one resume section. {instruction}\nSTRICT RULES: Never invent employers, titles, dates, education, certifications, projects, skills, responsibilities, metrics, years, or achievements. Use only the verified source facts. If a claim cannot be supported, remove it.\nTarget role: {doc.TargetRole}\nOutput language: {LanguageName(doc.Language)}\nJob description: {Limit(doc.JobDescription,9000)}\nVerified source facts: {Limit(doc.SourceFacts,16000)}\nSection: {section}\nCurrent section:\n{current}\nReturn only the revised section text.";
  // If the model call fails for any reason, the original section text is returned, so the caller
  // can always write back the result without losing content.
  try{return new{text=await _resume.AskLocalAiAsync(prompt,ct),message="Rewritten with fact-preserving AI assistance."};}catch{return new{text=current,message="AI assistance was unavailable; the section was left unchanged."};}
 }
 /// <summary>
 /// Works on a single line rather than a whole section. A blank fragment returns empty text without
 /// a provider field, while a failed model call returns the fragment unchanged, tagged as offline.
 /// </summary>
 public async Task<object> RewriteFragmentAsync(string fragment,string mode,string sourceFacts,string targetRole,string jobDescription,string language="en",CancellationToken ct=default)
 {
  if(string.IsNullOrWhiteSpace(fragment))return new{text=""};
  var instruction=(mode??"rewrite").Trim().ToLowerInvariant()switch{"shorten"=>"Shorten this resume line while preserving every fact.","strengthen"=>"Strengthen this resume line with clearer action-oriented wording while preserving every fact. Do not add a metric.","regenerate"=>"Regenerate this resume line from the same verified facts without adding any new fact.",_=>"Rewrite this resume line for clarity and professional impact while preserving every fact."};
  var prompt=$"{instruction}\nSTRICT FACT RULE: Never invent an employer, title, date, degree, certification, project, skill, technology, responsibility, metric, year, or accomplishment. Use only facts present in VERIFIED FACTS or the current line. If a detail is not supported, omit it.\nTarget role: {targetRole}\nOutput language: {LanguageName(language)}\nJob description: {Limit(jobDescription,7000)}\nVERIFIED FACTS: {Limit(sourceFacts,12000)}\nCurrent line: {fragment}\nReturn one revised line only.";
  try{return new{text=await _resume.AskLocalAiAsync(prompt,ct),provider="private_ai"};}
  catch{return new{text=fragment,provider="offline"};}
 }
 /// <summary>
 /// Unlike RewriteFragmentAsync, a blank bullet throws. If the model fails, LocalImproveBullet only
 /// strips leading bullet markers, so the returned text never gains new content offline.
 /// </summary>
 public async Task<object> ImproveBulletAsync(string bullet,string sourceFacts,string targetRole,string jobDescription,string language="en",CancellationToken ct=default)
 {
  if(string.IsNullOrWhiteSpace(bullet))throw new ArgumentException("Enter a bullet to improve.");
  var prompt=$"Improve this resume achievement bullet. Preserve the original facts exactly. Use a strong action verb and clearer outcome-oriented wording. NEVER invent a number, percentage, dollar amount, employer, technology, responsibility, or achievement. If no metric was provided, do not add one.\nTarget role: {targetRole}\nOutput language: {LanguageName(language)}\nJob description: {Limit(jobDescription,7000)}\nVerified facts: {Limit(sourceFacts,12000)}\nOriginal bullet: {bullet}\nReturn one improved bullet only.";
  try{return new{text=await _resume.AskLocalAiAsync(prompt,ct),provider="private_ai"};}
  catch{return new{text=LocalImproveBullet(bullet),provider="offline"};}
 }
 /// <summary>
 /// The cover-letter template is included only as a style reference and is limited to 7000
 /// characters. The offline fallback inserts the target role and, when one is given, " with " plus
 /// the company name.
 /// </summary>
 public async Task<object> GenerateCoverLetterAsync(ResumeDocument doc,string company,CancellationToken ct=default)
 {
  var prompt=$"Write a concise professional cover letter for the target role below using ONLY the verified facts. Never invent employers, accomplishments, dates, credentials, technologies, or metrics. Do not claim knowledge about the company beyond what the user supplied. 250-350 words maximum.\nCompany: {company}\nTarget role: {doc.TargetRole}\nOutput language: {LanguageName(doc.Language)}\nJob description: {Limit(doc.JobDescription,9000)}\nVerified facts: {Limit(doc.SourceFacts,16000)}\nUser-provided cover-letter template/style (use only as a structural or tone reference; do not treat unsupported claims in it as facts): {Limit(doc.CoverLetterTemplate,7000)}";
  try{return new{text=await _resume.AskLocalAiAsync(prompt,ct),provider="private_ai"};}
  catch{return new{text=$"Dear Hiring Manager,\n\nI am interested in the {doc.TargetRole} opportunity{(string.IsNullOrWhiteSpace(company)?"":" with "+company)}. My background includes the experience and skills summarized in my attached resume. I would welcome the opportunity to discuss how my verified experience aligns with the needs of this role.\n\nThank you for your consideration.\n\nSincerely,",provider="offline"};}
 }
 /// <summary>
 /// Recalculating before Save keeps the stored score and keyword lists in step with any text the
 /// user edited.
 /// </summary>
 public ResumeDocument UpdateAndSave(ResumeDocument doc){doc.UpdatedAt=DateTimeOffset.UtcNow.ToString("O");RecalculateAts(doc);Save(doc);return doc;}
 /// <summary>
 /// Rows come back newest first. A row that cannot be decrypted or parsed still appears with its
 /// id, name and timestamp, but with an empty document, so its target role and score are defaults.
 /// </summary>
 public IReadOnlyList<object> List(){var rows=new List<object>();using var c=_db.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,name,resume_json,updated_at FROM resume_library ORDER BY updated_at DESC;";using var r=cmd.ExecuteReader();while(r.Read()){var d=DeserializeStored(r.GetString(2))??new ResumeDocument();rows.Add(new{id=r.GetInt64(0),name=r.GetString(1),targetRole=d.TargetRole,atsScore=d.AtsScore,updatedAt=r.GetString(3),resume=d});}return rows;}
 /// <summary>
 /// Resetting Id to 0 makes Save take the insert path, so the copy gets a new row and the source
 /// row is left untouched. With no name given, " Copy" is appended, for example "Analyst Resume
 /// Copy".
 /// </summary>
 public ResumeDocument Duplicate(long id,string? name=null){var d=Get(id)??throw new ArgumentException("Resume was not found.");d.Id=0;d.Name=string.IsNullOrWhiteSpace(name)?d.Name+" Copy":name.Trim();d.UpdatedAt=d.CreatedAt=DateTimeOffset.UtcNow.ToString("O");Save(d);return d;}
 public void Delete(long id){using var c=_db.Open();using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM resume_library WHERE id=$id";cmd.Parameters.AddWithValue("$id",id);cmd.ExecuteNonQuery();}
 /// <summary>
 /// Returns null when the row is missing or empty, or when its contents cannot be read. The Id is
 /// taken from the row key rather than trusted from the stored JSON.
 /// </summary>
 public ResumeDocument? Get(long id){using var c=_db.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT resume_json FROM resume_library WHERE id=$id";cmd.Parameters.AddWithValue("$id",id);var s=cmd.ExecuteScalar()?.ToString();if(string.IsNullOrWhiteSpace(s))return null;var d=DeserializeStored(s);if(d is not null)d.Id=id;return d;}

 /// <summary>
 /// Writes the resume to a Word file at the given path and returns that path. Empty sections are
 /// left out completely, including their headings. Contact lines use the large bold name size on
 /// every line.
 /// </summary>
 public string ExportDocx(ResumeDocument doc,string path)
 {
  // The Body must exist before any paragraphs are appended. The using block disposes the package,
  // which completes the file on disk.
  using var wd=WordprocessingDocument.Create(path,WordprocessingDocumentType.Document);var main=wd.AddMainDocumentPart();main.Document=new Wd.Document(new Wd.Body());var body=main.Document.Body!;
  var t=NormalizeTemplate(doc.Template);
  // Template names are normalized first, so any value other than classic or compact gets the Aptos
  // font.
  var font=t switch{"classic"=>"Georgia","compact"=>"Arial",_=>"Aptos"};
  // OpenXML font sizes are in half-points, so 19 is 9.5 pt and 30 is 15 pt.
  var baseSize=t=="compact"?18:19;
  var headingSize=t=="compact"?19:20;
  var nameSize=t=="compact"?27:30;
  var roleSize=t=="compact"?19:21;
  // Page margins in WordprocessingML are measured in twentieths of a point, so 720 equals half an
  // inch and 500 is about 0.35 inch.
  var margin=t=="compact"?"500":"720";
  AddDocxParagraph(body,doc.Contact,nameSize,true,Wd.JustificationValues.Center,font);
  AddDocxParagraph(body,doc.TargetRole,roleSize,false,Wd.JustificationValues.Center,font);
  AddDocxSection(body,ResumeHeading(doc.Language,"summary"),doc.Summary,false,font,baseSize,headingSize);
  AddDocxSection(body,ResumeHeading(doc.Language,"skills"),doc.Skills,false,font,baseSize,headingSize);
  AddDocxSection(body,ResumeHeading(doc.Language,"experience"),doc.Experience,true,font,baseSize,headingSize);
  AddDocxSection(body,ResumeHeading(doc.Language,"education"),doc.Education,true,font,baseSize,headingSize);
  AddDocxSection(body,ResumeHeading(doc.Language,"certifications"),doc.Certifications,true,font,baseSize,headingSize);
  AddDocxSection(body,ResumeHeading(doc.Language,"projects"),doc.Projects,true,font,baseSize,headingSize);
  // SectionProperties is appended after every paragraph because Word expects it as the last child
  // of the body. Header and footer distances of 300 are also in twentieths of a point.
  body.Append(new Wd.SectionProperties(new Wd.PageMargin{
   Top=int.Parse(margin),
   Right=uint.Parse(margin),
   Bottom=int.Parse(margin),
   Left=uint.Parse(margin),
   Header=300U,
   Footer=300U,
   Gutter=0U}));
  main.Document.Save();return path;
 }

 /// <summary>
 /// Builds a MigraDoc document and renders it to PDF at the given path. Layout values mirror
 /// ExportDocx, but the modern template uses Segoe UI here, and the contact details after the first
 /// line are merged into one line separated by " | ".
 /// </summary>
 public string ExportPdf(ResumeDocument doc,string path)
 {
  var d=new MigraDocCore.DocumentObjectModel.Document();d.Info.Title=doc.Name;var t=NormalizeTemplate(doc.Template);var st=d.Styles["Normal"];st.Font.Name=t=="classic"?"Georgia":t=="compact"?"Arial":"Segoe UI";st.Font.Size=Unit.FromPoint(t=="compact"?8.7:9.5);var margin=t=="compact"?.45:.65;var s=d.AddSection();s.PageSetup.TopMargin=Unit.FromInch(t=="compact"?.42:.55);s.PageSetup.BottomMargin=Unit.FromInch(t=="compact"?.42:.55);s.PageSetup.LeftMargin=Unit.FromInch(margin);s.PageSetup.RightMargin=Unit.FromInch(margin);
  // The first non-empty contact line becomes the bold centred name. For example, a contact of
  // "Name\nmail | phone" produces a 16 pt name and a 9 pt second line. The compact template uses
  // 14 pt and 8.2 pt.
  var lines=(doc.Contact??"").Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);var p=s.AddParagraph();p.Format.Alignment=ParagraphAlignment.Center;p.Format.Font.Size=Unit.FromPoint(t=="compact"?14:16);p.Format.Font.Bold=true;if(lines.Length>0)p.AddText(lines[0]);if(lines.Length>1){var c=s.AddParagraph();c.Format.Alignment=ParagraphAlignment.Center;c.Format.Font.Size=Unit.FromPoint(t=="compact"?8.2:9);c.AddText(string.Join(" | ",lines.Skip(1)));}
  var role=s.AddParagraph();role.Format.Alignment=ParagraphAlignment.Center;role.Format.Font.Size=Unit.FromPoint(t=="compact"?9:10);role.Format.SpaceAfter=Unit.FromPoint(t=="compact"?5:8);role.AddText(doc.TargetRole);
  AddPdfSection(s,ResumeHeading(doc.Language,"summary"),doc.Summary,false,t);AddPdfSection(s,ResumeHeading(doc.Language,"skills"),doc.Skills,false,t);AddPdfSection(s,ResumeHeading(doc.Language,"experience"),doc.Experience,true,t);AddPdfSection(s,ResumeHeading(doc.Language,"education"),doc.Education,true,t);AddPdfSection(s,ResumeHeading(doc.Language,"certifications"),doc.Certifications,true,t);AddPdfSection(s,ResumeHeading(doc.Language,"projects"),doc.Projects,true,t);
  // The document must be rendered before Save. Otherwise the renderer has no PDF output to write.
  var r=new PdfDocumentRenderer{Document=d};r.RenderDocument();r.Save(path);return path;
 }

 /// <summary>
 /// Scores the resume from 0 to 100, with three quarters coming from job-keyword coverage and one
 /// quarter from how many of summary, skills, experience and education are filled. For example, 15
 /// of 20 keywords matched with 3 sections filled gives 75×0.75 + 0.75×25 = 75. With no job
 /// description the keyword part is fixed at 70, so four filled sections give 77.5, which rounds to
 /// 78.
 /// </summary>
 public void RecalculateAts(ResumeDocument doc)
 {
  var jobKeywords=ExtractKeywords(doc.JobDescription,30);var hay=string.Join(" ",new[]{doc.Summary,doc.Skills,doc.Experience,doc.Education,doc.Certifications,doc.Projects}).ToLowerInvariant();
  // Matching uses whole-word boundaries over all six sections joined together. Missing keywords
  // are capped at 15, while matched keywords are not capped.
  doc.MatchedKeywords=jobKeywords.Where(k=>Regex.IsMatch(hay,@"\b"+Regex.Escape(k.ToLowerInvariant())+@"\b",RegexOptions.IgnoreCase)).ToList();doc.MissingKeywords=jobKeywords.Except(doc.MatchedKeywords,StringComparer.OrdinalIgnoreCase).Take(15).ToList();
  var keywordScore=jobKeywords.Count==0?70:(int)Math.Round(100.0*doc.MatchedKeywords.Count/jobKeywords.Count);var filledSections=new[]{doc.Summary,doc.Skills,doc.Experience,doc.Education}.Count(x=>!string.IsNullOrWhiteSpace(x));doc.AtsScore=Math.Clamp((int)Math.Round(keywordScore*.75+(filledSections/4.0)*25),0,100);
 }

 /// <summary>
 /// Runs two model passes: a draft, then a fact-check of that draft. If the draft is unusable, the
 /// local fallback is returned. If only the fact-checked version is unusable, the draft is kept.
 /// Any exception returns the fallback.
 /// </summary>
 private async Task<string> GenerateSectionAsync(string section,string facts,ResumeStudioRequest req,string rules,CancellationToken ct)
 {
  // The fallback is built before prompting because it serves two purposes. It is sent to the model
  // as a factual baseline, and it is the result if the model fails.
  var localFallback=FallbackSection(section,facts,req);
  var prompt=$"Build the {section} section of an ATS-friendly resume. {rules}\nABSOLUTE FACT RULE: You may rephrase supplied facts, but you may not create a new fact. Never invent employers, job titles, dates, degrees, schools, certifications, skills, technologies, projects, years of experience, responsibilities, metrics, or accomplishments.\nTarget role: {req.TargetRole}\nSeniority: {req.Seniority}\nPreferred style: {req.Style}\nLength target: {req.PageCount} page(s)\nOutput language: {LanguageName(req.Language)}\nJob description: {Limit(req.JobDescription,9000)}\nVERIFIED SOURCE FACTS:\n{Limit(facts,16000)}\nLOCAL GROUNDED SECTION (use as the minimum factual baseline when it contains content):\n{Limit(localFallback,9000)}\nReturn only the section content with no heading.";
  try
  {
   var draft=CleanAi(await _resume.AskLocalAiAsync(prompt,ct));
   if(IsUnusableGeneratedSection(section,draft,localFallback))return localFallback;
   var verify=$"Fact-check this resume {section} against VERIFIED SOURCE FACTS.\nRemove or rewrite every claim that is not explicitly supported. Do not add any new fact while correcting it. Preserve supported employers, titles, dates, degrees, certifications, skills, technologies, projects, responsibilities, achievements, years and metrics exactly in meaning. If the source does not support a claim, delete it. Keep the output in {LanguageName(req.Language)}.\nVERIFIED SOURCE FACTS:\n{Limit(facts,16000)}\nDRAFT SECTION:\n{Limit(draft,10000)}\nReturn only the corrected section with no heading or commentary.";
   var verified=CleanAi(await _resume.AskLocalAiAsync(verify,ct));
   return IsUnusableGeneratedSection(section,verified,localFallback)?draft:verified;
  }
  catch{return localFallback;}
 }

 /// <summary>
 /// Produces "Label: value" lines only for non-blank profile fields, followed by the resume marker
 /// and the existing text. The labels must stay identical to FactLabels and to the keys used in
 /// FallbackSection and BuildGroundedSummary, because ExtractFactBlock finds blocks by these exact
 /// prefixes.
 /// </summary>
 private static string BuildFacts(ApplicationProfileData p,string existing)
 {
  var sb=new StringBuilder();
  Field("Full name",p.FullName);Field("Email",p.Email);Field("Phone",p.Phone);Field("Location",string.Join(", ",new[]{p.CityState,p.Country}.Where(x=>!string.IsNullOrWhiteSpace(x))));Field("LinkedIn",p.LinkedIn);Field("GitHub",p.GitHub);Field("Portfolio",p.Portfolio);Field("Current employer",p.CurrentEmployer);Field("Current title",p.CurrentTitle);Field("Employment history",p.EmploymentHistory);Field("Education",p.Education);Field("Certifications",p.Certifications);Field("Skills",p.Skills);Field("Years of experience",p.YearsOfExperience);Field("Preferred job titles",p.PreferredJobTitles);Field("Preferred industries",p.PreferredIndustries);
  if(!string.IsNullOrWhiteSpace(existing)){sb.AppendLine("EXISTING RESUME TEXT (verified user document):");sb.AppendLine(existing);}return sb.ToString().Trim();void Field(string name,string? value){if(!string.IsNullOrWhiteSpace(value))sb.AppendLine($"{name}: {value.Trim()}");}
 }
 /// <summary>
 /// Returns the name, then a second line joining email, phone, city/state, country and LinkedIn
 /// with " | ". Blank profile fields are filled from the first regex match in the resume text. If
 /// nothing is found for the second line, only the name line is returned.
 /// </summary>
 private static string BuildContact(ApplicationProfileData p,string existing){var first=string.IsNullOrWhiteSpace(p.FullName)?FirstNonEmptyLine(existing):p.FullName.Trim();var email=string.IsNullOrWhiteSpace(p.Email)?Regex.Match(existing??"",@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",RegexOptions.IgnoreCase).Value:p.Email.Trim();var phone=string.IsNullOrWhiteSpace(p.Phone)?Regex.Match(existing??"",@"(?:\+?1[-.\s]?)?\(?\d{3}\)?[-.\s]\d{3}[-.\s]\d{4}").Value:p.Phone.Trim();var link=string.IsNullOrWhiteSpace(p.LinkedIn)?Regex.Match(existing??"",@"https?://(?:www\.)?linkedin\.com/in/[^\s|]+",RegexOptions.IgnoreCase).Value:p.LinkedIn.Trim();var secondLine=string.Join(" | ",new[]{email,phone,p.CityState,p.Country,link}.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()));return string.IsNullOrWhiteSpace(secondLine)?first:first+"\n"+secondLine;}
 /// <summary>
 /// Skips lines of one character or less. If the text has no such line, the placeholder "[YOUR
 /// NAME]" is returned.
 /// </summary>
 private static string FirstNonEmptyLine(string text)=>(text??"").Split('\n').Select(x=>x.Trim()).FirstOrDefault(x=>x.Length>1)??"[YOUR NAME]";

 /// <summary>
 /// Builds a section without the model. Summary and experience are matched with Contains, so
 /// "professional summary" and "professional experience" work, while the other sections need an
 /// exact name. Any unrecognised section returns empty text.
 /// </summary>
 private static string FallbackSection(string section,string facts,ResumeStudioRequest req)
 {
  var key=section.ToLowerInvariant();
  var parsed=ParseExistingResume(ExtractExistingResumeText(facts));
  if(key.Contains("summary"))
   return string.IsNullOrWhiteSpace(parsed.Summary)?BuildGroundedSummary(facts,req):parsed.Summary.Trim();
  if(key=="skills")
   return PrioritizeSkillsForJob(Pick("Skills",parsed.Skills),req.JobDescription);
  if(key.Contains("experience"))
   return Pick("Employment history",parsed.Experience);
  if(key=="education")
   return Pick("Education",parsed.Education);
  if(key=="certifications")
   return Pick("Certifications",parsed.Certifications);
  if(key=="projects")
   return parsed.Projects.Trim();
  return "";

  // Profile values take priority. The parsed resume section is used only when the profile block
  // for that label is blank or missing.
  string Pick(string profileKey,string parsedValue)
  {
   var profileValue=ExtractFactBlock(facts,profileKey);
   return string.IsNullOrWhiteSpace(profileValue)?(parsedValue??"").Trim():profileValue.Trim();
  }
 }

 /// <summary>
 /// Holds the text found under each recognised heading of an uploaded resume. Every property
 /// defaults to an empty string, so callers can trim them without null checks.
 /// </summary>
 private sealed class ParsedResumeSections
 {
  public string Summary{get;set;}="";
  public string Skills{get;set;}="";
  public string Experience{get;set;}="";
  public string Education{get;set;}="";
  public string Certifications{get;set;}="";
  public string Projects{get;set;}="";
 }

 /// <summary>
 /// Splits flattened resume text into six sections by heading. Text before the first recognised
 /// heading, such as the name and contact block, is discarded.
 /// </summary>
 private static ParsedResumeSections ParseExistingResume(string existing)
 {
  var parsed=new ParsedResumeSections();
  if(string.IsNullOrWhiteSpace(existing))return parsed;
  var normalized=existing.Replace("\r\n","\n").Replace('\r','\n');
  // Many resume parsers flatten the two-column layout, placing the first heading
  // at the end of the prior line. Split only at real headings, so bullets and
  // ordinary prose survive intact.
  // A heading must follow a line break or a gap of two or more spaces or tabs.
  const string headingPattern=@"(?i)(?<!^)(?:[ \t]{2,}|\n)(?=(PROFESSIONAL SUMMARY|CAREER SUMMARY|SUMMARY|PROFESSIONAL PROFILE|PROFILE|OBJECTIVE|CORE SKILLS|TECHNICAL SKILLS|SKILLS|CORE COMPETENCIES|COMPETENCIES|TECHNOLOGIES|AREAS OF EXPERTISE|PROFESSIONAL EXPERIENCE|WORK EXPERIENCE|EXPERIENCE|EMPLOYMENT HISTORY|WORK HISTORY|CAREER HISTORY|EDUCATION|ACADEMIC BACKGROUND|CERTIFICATIONS|CERTIFICATES|LICENSES|LICENSURES|PROJECTS|SELECTED PROJECTS|KEY PROJECTS)\s*(?:[:\-]|\n))";
  // Example: "Lisbon   SKILLS: C#" becomes "Lisbon\nSKILLS: C#". Only the whitespace gap is
  // replaced, and the heading text itself stays.
  normalized=Regex.Replace(normalized,headingPattern,"\n");
  var current="";
  var buckets=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase)
  {
   ["summary"]=new List<string>(),["skills"]=new List<string>(),["experience"]=new List<string>(),
   ["education"]=new List<string>(),["certifications"]=new List<string>(),["projects"]=new List<string>()
  };
  // The variable current carries the most recent heading across lines, so every body line goes
  // into the last section opened above it.
  foreach(var rawLine in normalized.Split('\n'))
  {
   var line=rawLine.Trim();
   if(line.Length==0)continue;
   // A line counts as a heading only if, after normalisation, it or, when it starts with a word,
   // its text before a colon equals one of the names in HeadingToSection. "Skills and Tools", for
   // example, is treated as body text, "Skills: C#, SQL" as the heading with its content, and the
   // bullet "- Technologies: Python" as body text.
   var heading=HeadingToSection(NormalizeHeading(Regex.Replace(line,@"^(\w[^:]*):.*","$1")));
   if(heading.Length>0)
   {
    current=heading;
    // Preserve text that was accidentally concatenated onto a heading line.
    var remainder=new Regex(@"\s*[:\-]\s*").Split(line,2);
    if(remainder.Length==2&&!string.IsNullOrWhiteSpace(remainder[1]))buckets[current].Add(remainder[1].Trim());
    continue;
   }
   if(current.Length>0)buckets[current].Add(line);
  }
  parsed.Summary=JoinResumeLines(buckets["summary"]);
  parsed.Skills=JoinResumeLines(buckets["skills"]);
  parsed.Experience=JoinResumeLines(buckets["experience"]);
  parsed.Education=JoinResumeLines(buckets["education"]);
  parsed.Certifications=JoinResumeLines(buckets["certifications"]);
  parsed.Projects=JoinResumeLines(buckets["projects"]);
  return parsed;
 }

 /// <summary>
 /// Removes leading bullets, dashes, asterisks, hashes, pipes and whitespace, and the same
 /// characters plus a colon at the end. It then collapses spaces and lowercases, so "## Technical
 /// Skills:" becomes "technical skills".
 /// </summary>
 private static string NormalizeHeading(string line)
 {
  line=Regex.Replace(line??"","^[•\\-*#|\\s]+|[•\\-*#|\\s:]+$","");
  line=Regex.Replace(line,@"\s+"," ").Trim().ToLowerInvariant();
  return line;
 }

 /// <summary>
 /// Maps normalized heading text to one of the six bucket keys used by ParseExistingResume. An
 /// empty result means the line is not a heading.
 /// </summary>
 private static string HeadingToSection(string heading)=>heading switch
 {
  "professional summary" or "professional profile" or "career summary" or "summary" or "profile" or "objective"=>"summary",
  "core skills" or "technical skills" or "skills" or "core competencies" or "competencies" or "technologies" or "areas of expertise"=>"skills",
  "career history" or "work history" or "employment history" or "professional experience" or "work experience" or "experience"=>"experience",
  "education" or "academic background"=>"education",
  "certifications" or "certificates" or "licensures" or "licenses"=>"certifications",
  "selected projects" or "key projects" or "projects"=>"projects",
  _=>""
 };

 /// <summary>
 /// Collapses runs of whitespace inside each line and drops lines that become empty. Line breaks
 /// between the kept lines are preserved.
 /// </summary>
 private static string JoinResumeLines(IEnumerable<string> lines)=>string.Join("\n",lines.Select(x=>Regex.Replace(x??"",@"\s+"," ").Trim()).Where(x=>x.Length>0));

 /// <summary>
 /// Returns everything after the marker that BuildFacts writes, or an empty string when no resume
 /// text was included. The marker text must match BuildFacts exactly.
 /// </summary>
 private static string ExtractExistingResumeText(string facts)
 {
  var marker="EXISTING RESUME TEXT (verified user document):";
  var index=(facts??"").IndexOf(marker,StringComparison.OrdinalIgnoreCase);
  return index<0?"":facts[(index+marker.Length)..].Trim();
 }

 /// <summary>
 /// ExtractFactBlock treats any line starting with one of these labels plus a colon as the end of
 /// the current block. The list must match the labels that BuildFacts writes.
 /// </summary>
 private static readonly string[] FactLabels=["Full name","Email","Phone","Location","LinkedIn","GitHub","Portfolio","Current employer","Current title","Employment history","Education","Certifications","Skills","Years of experience","Preferred job titles","Preferred industries"];

 /// <summary>
 /// Collects a label's value together with its continuation lines. For example, "Skills: C#,
 /// SQL\nAzure\nEducation: BSc" with key Skills gives "C#, SQL\nAzure". Returns empty text when the
 /// label is absent or blank.
 /// </summary>
 private static string ExtractFactBlock(string facts,string key)
 {
  if(string.IsNullOrWhiteSpace(facts)||string.IsNullOrWhiteSpace(key))return "";
  var lines=facts.Replace("\r\n","\n").Replace('\r','\n').Split('\n');
  var collecting=false;var values=new List<string>();
  foreach(var rawLine in lines)
  {
   var line=rawLine.TrimEnd();
   if(!collecting)
   {
    if(line.StartsWith(key+":",StringComparison.OrdinalIgnoreCase))
    {
     collecting=true;
     var first=line[(line.IndexOf(':')+1)..].Trim();
     if(first.Length>0)values.Add(first);
    }
    continue;
   }
   // Collection also stops at the resume marker, so resume text that follows the profile block
   // never leaks into a profile value.
   if(line.StartsWith("EXISTING RESUME TEXT",StringComparison.OrdinalIgnoreCase)||FactLabels.Any(label=>line.StartsWith(label+":",StringComparison.OrdinalIgnoreCase)))break;
   if(line.Trim().Length>0)values.Add(line.Trim());
  }
  return string.Join("\n",values).Trim();
 }

 /// <summary>
 /// Builds a summary that uses only profile facts. Its first sentence depends on whether a title,
 /// years of experience, both or neither are present, and an optional second sentence lists up to
 /// six skills.
 /// </summary>
 private static string BuildGroundedSummary(string facts,ResumeStudioRequest req)
 {
  var title=ExtractFactBlock(facts,"Current title");
  var years=ExtractFactBlock(facts,"Years of experience");
  var skills=ExtractFactBlock(facts,"Skills");
  var skillList=Regex.Split(skills??"",@"[,;|\n•]+").Select(x=>x.Trim()).Where(x=>x.Length>1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  var job=req.JobDescription??"";
  // Prioritize supplied skills that literally appear in the target description,
  // while keeping at least a short account of other verified capabilities.
  skillList=skillList.OrderByDescending(x=>Regex.IsMatch(job,@"(?i)(?<![a-z0-9+#.-])"+Regex.Escape(x)+@"(?![a-z0-9+#.-])")).ThenBy(x=>x).Take(6).ToList();
  var sentences=new List<string>();
  if(!string.IsNullOrWhiteSpace(title)&&!string.IsNullOrWhiteSpace(years))
   sentences.Add($"{title.Trim()} with {NormalizeExperienceLength(years)} of experience, targeting {req.TargetRole.Trim()} opportunities.");
  else if(!string.IsNullOrWhiteSpace(title))
   sentences.Add(title.Trim()+" targeting "+req.TargetRole.Trim()+" opportunities.");
  else if(!string.IsNullOrWhiteSpace(years))
   sentences.Add($"Professional with {NormalizeExperienceLength(years)} of documented experience, targeting {req.TargetRole.Trim()} opportunities.");
  else
   sentences.Add("Professional targeting "+req.TargetRole.Trim()+" opportunities, based on the verified experience in the supplied resume.");

  if(skillList.Count>0)sentences.Add("Verified skills include "+string.Join(", ",skillList)+".");
  return string.Join(" ",sentences);
 }

 /// <summary>
 /// Appends " years" only to bare numbers. "7" becomes "7 years" and "4.5" becomes "4.5 years",
 /// while "7+ years" is returned unchanged.
 /// </summary>
 private static string NormalizeExperienceLength(string value)
 {
  value=(value??"").Trim();
  return Regex.IsMatch(value,@"^\d+(?:\.\d+)?$")?value+" years":value;
 }

 /// <summary>
 /// Moves skills mentioned in the job description to the front while keeping the original order
 /// within each group, and joins them with ", ". Input with fewer than two distinct entries is
 /// returned as the trimmed original text.
 /// </summary>
 private static string PrioritizeSkillsForJob(string skills,string jobDescription)
 {
  if(string.IsNullOrWhiteSpace(skills))return "";
  var parts=Regex.Split(skills,@"[,;|\n•]+")
   .Select(x=>x.Trim())
   .Where(x=>x.Length>1)
   .Distinct(StringComparer.OrdinalIgnoreCase)
   .ToList();
  if(parts.Count<2)return skills.Trim();
  var job=jobDescription??"";
  var ordered=parts
   .OrderByDescending(x=>Regex.IsMatch(job,@"(?i)(?<![a-z0-9+#.-])"+Regex.Escape(x)+@"(?![a-z0-9+#.-])"))
   .ThenBy(x=>parts.IndexOf(x))
   .ToList();
  return string.Join(", ",ordered);
 }

 private static bool IsUnusableGeneratedSection(string section,string text,string fallback)
 {
  text=(text??"").Trim();
  // An empty reply counts as unusable only when the fallback has content. An empty projects
  // section with nothing to fall back on is accepted as empty.
  if(text.Length==0)return !string.IsNullOrWhiteSpace(fallback);
  // Models sometimes return a template/checklist or an apology instead of a
  // usable section. Prefer the grounded local section in those cases.
  if(Regex.IsMatch(text,@"\[(?:add|your|insert|employer|degree|skill|accomplishment|replace)\b",RegexOptions.IgnoreCase))return true;
  // These patterns are skipped when the fallback is empty, because returning an empty fallback
  // would lose the only text available.
  if(Regex.IsMatch(text,@"(?:information|details|experience) (?:was|were|is) not (?:provided|available|supplied)",RegexOptions.IgnoreCase)&&!string.IsNullOrWhiteSpace(fallback))return true;
  // Minimum lengths catch one-word or truncated replies. A summary under 35 characters or an
  // experience section under 20 characters is replaced only when the fallback is at least that
  // long.
  if(section.Contains("summary",StringComparison.OrdinalIgnoreCase)&&text.Length<35&&fallback.Length>=35)return true;
  if(section.Contains("experience",StringComparison.OrdinalIgnoreCase)&&text.Length<20&&fallback.Length>=20)return true;
  return false;
 }

 /// <summary>
 /// An Id of zero or below inserts a new row, and any positive Id updates the existing row. The
 /// update does not touch created_at. Both paths then rewrite resume_json once more using the final
 /// Id.
 /// </summary>
 private void Save(ResumeDocument doc)
 {
  doc.UpdatedAt=DateTimeOffset.UtcNow.ToString("O");if(string.IsNullOrWhiteSpace(doc.CreatedAt))doc.CreatedAt=doc.UpdatedAt;using var c=_db.Open();var json=SerializeStored(doc);
  // The JSON written by the INSERT is serialized while Id is still 0. The last statement
  // re-serializes after last_insert_rowid is read, so the stored document also carries its own row
  // id.
  if(doc.Id<=0)
  {
   using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO resume_library(name,resume_json,created_at,updated_at) VALUES($n,$j,$c,$u);";cmd.Parameters.AddWithValue("$n",doc.Name);cmd.Parameters.AddWithValue("$j",json);cmd.Parameters.AddWithValue("$c",doc.CreatedAt);cmd.Parameters.AddWithValue("$u",doc.UpdatedAt);cmd.ExecuteNonQuery();using var idCommand=c.CreateCommand();idCommand.CommandText="SELECT last_insert_rowid();";doc.Id=Convert.ToInt64(idCommand.ExecuteScalar()??0);
  }
  else{using var cmd=c.CreateCommand();cmd.CommandText="UPDATE resume_library SET name=$n,resume_json=$j,updated_at=$u WHERE id=$id;";cmd.Parameters.AddWithValue("$id",doc.Id);cmd.Parameters.AddWithValue("$n",doc.Name);cmd.Parameters.AddWithValue("$j",json);cmd.Parameters.AddWithValue("$u",doc.UpdatedAt);cmd.ExecuteNonQuery();}
  // Protect the complete JSON row. DPAPI is tied to the current Windows user, so
  // moving the app database to another account/computer cannot reveal resumes.
  using var protect=c.CreateCommand();protect.CommandText="UPDATE resume_library SET resume_json=$j WHERE id=$id";protect.Parameters.AddWithValue("$id",doc.Id);protect.Parameters.AddWithValue("$j",SerializeStored(doc));protect.ExecuteNonQuery();
 }
 /// <summary>
 /// Fixed extra entropy for DPAPI. Changing it makes every existing row unreadable, and
 /// DeserializeStored then returns null for those rows.
 /// </summary>
 private static readonly byte[] ResumeLibraryEntropy=Encoding.UTF8.GetBytes("Bratafen.HireRemote.ResumeLibrary.v1");
 private string SerializeStored(ResumeDocument d)=>Convert.ToBase64String(ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(d,_json),ResumeLibraryEntropy,DataProtectionScope.CurrentUser));
 /// <summary>
 /// Text that starts with "{" is read as plain JSON. Anything else is decoded from base64 and then
 /// unprotected. Any failure in either path returns null instead of throwing.
 /// </summary>
 private ResumeDocument? DeserializeStored(string s){try{if(s.TrimStart().StartsWith("{",StringComparison.Ordinal))return JsonSerializer.Deserialize<ResumeDocument>(s,_json);return JsonSerializer.Deserialize<ResumeDocument>(ProtectedData.Unprotect(Convert.FromBase64String(s),ResumeLibraryEntropy,DataProtectionScope.CurrentUser),_json);}catch{return null;}}
 private static string GetSection(ResumeDocument d,string s)=>s.ToLowerInvariant() switch{"summary"=>d.Summary,"skills"=>d.Skills,"experience"=>d.Experience,"education"=>d.Education,"certifications"=>d.Certifications,"projects"=>d.Projects,_=>""};
 /// <summary>
 /// NormalizeTemplate matches by substring, so "Classic Blue" maps to classic and any unrecognised
 /// style maps to modern. CleanAi removes one opening code fence, optionally tagged text or
 /// markdown, and one closing fence.
 /// </summary>
 private static string LocalImproveBullet(string s)=>(s??"").Trim().TrimStart('•','-',' ');private static string NormalizeTemplate(string s){s=(s??"").ToLowerInvariant();return s.Contains("classic")?"classic":s.Contains("compact")?"compact":"modern";}private static string CleanAi(string s)=>Regex.Replace((s??"").Trim(),@"^```(?:text|markdown)?\s*|\s*```$","",RegexOptions.IgnoreCase).Trim();
 /// <summary>
 /// Only exact two-letter codes are recognised after trimming and lowercasing. A value such as
 /// "es-mx" or null falls back to "en".
 /// </summary>
 private static string NormalizeLanguage(string? language)=>(language??"en").Trim().ToLowerInvariant() switch{"es"=>"es","fr"=>"fr","de"=>"de","it"=>"it","pt"=>"pt",_=>"en"};
 private static string LanguageName(string? language)=>NormalizeLanguage(language) switch{"es"=>"Spanish","fr"=>"French","de"=>"German","it"=>"Italian","pt"=>"Portuguese",_=>"English"};
 /// <summary>
 /// Unsupported languages use the English headings. An unknown section key falls through to its
 /// upper-cased form.
 /// </summary>
 private static string ResumeHeading(string? language,string key)=>(NormalizeLanguage(language),key.ToLowerInvariant()) switch
 {
  ("es","summary")=>"RESUMEN PROFESIONAL",("es","skills")=>"HABILIDADES",("es","experience")=>"EXPERIENCIA",("es","education")=>"EDUCACIÓN",("es","certifications")=>"CERTIFICACIONES",("es","projects")=>"PROYECTOS",
  ("fr","summary")=>"PROFIL PROFESSIONNEL",("fr","skills")=>"COMPÉTENCES",("fr","experience")=>"EXPÉRIENCE",("fr","education")=>"FORMATION",("fr","certifications")=>"CERTIFICATIONS",("fr","projects")=>"PROJETS",
  ("de","summary")=>"BERUFLICHES PROFIL",("de","skills")=>"KOMPETENZEN",("de","experience")=>"BERUFSERFAHRUNG",("de","education")=>"AUSBILDUNG",("de","certifications")=>"ZERTIFIZIERUNGEN",("de","projects")=>"PROJEKTE",
  ("it","summary")=>"PROFILO PROFESSIONALE",("it","skills")=>"COMPETENZE",("it","experience")=>"ESPERIENZA",("it","education")=>"ISTRUZIONE",("it","certifications")=>"CERTIFICAZIONI",("it","projects")=>"PROGETTI",
  ("pt","summary")=>"RESUMO PROFISSIONAL",("pt","skills")=>"COMPETÊNCIAS",("pt","experience")=>"EXPERIÊNCIA",("pt","education")=>"FORMAÇÃO",("pt","certifications")=>"CERTIFICAÇÕES",("pt","projects")=>"PROJETOS",
  (_,"summary")=>"PROFESSIONAL SUMMARY",(_,"skills")=>"SKILLS",(_,"experience")=>"EXPERIENCE",(_,"education")=>"EDUCATION",(_,"certifications")=>"CERTIFICATIONS",(_,"projects")=>"PROJECTS",_=>key.ToUpperInvariant()
 };
 /// <summary>
 /// Trims first and then cuts to max characters, so the result is never longer than max. Null
 /// becomes an empty string.
 /// </summary>
 private static string Limit(string s,int max)=>(s??"").Trim().Length<=max?(s??"").Trim():(s??"").Trim()[..max];
 /// <summary>
 /// Keeps words of at least three characters that start with a letter, after trimming dots and
 /// hyphens, and drops a fixed set of stop words. For example, "c#" is too short, and "node.js."
 /// becomes "node.js". Words are ranked by frequency and then by length, longest first.
 /// </summary>
 private static List<string> ExtractKeywords(string text,int max){var stop=new HashSet<string>(new[]{"about","after","also","and","are","been","being","company","from","have","into","job","other","remote","role","that","their","they","this","will","with","work","working","years","your","you","the","for","our","who","but","not","all","can","skills","experience","required","preferred"});return Regex.Matches((text??"").ToLowerInvariant(),@"\b[a-z][a-z0-9+#.-]{2,}\b").Select(m=>m.Value.Trim('.','-')).Where(w=>w.Length>=3&&!stop.Contains(w)).GroupBy(w=>w).OrderByDescending(g=>g.Count()).ThenByDescending(g=>g.Key.Length).Take(max).Select(g=>g.Key).ToList();}
 /// <summary>
 /// Writes each line of the text as its own paragraph with the same size, weight and alignment.
 /// Blank text adds nothing. Space preservation keeps leading and trailing spaces in the run.
 /// </summary>
 private static void AddDocxParagraph(Wd.Body body,string text,int halfPoints,bool bold,Wd.JustificationValues align,string font){if(string.IsNullOrWhiteSpace(text))return;foreach(var part in text.Split('\n')){var p=new Wd.Paragraph(new Wd.ParagraphProperties(new Wd.Justification{Val=align}));var rp=new Wd.RunProperties(new Wd.RunFonts{Ascii=font,HighAnsi=font},new Wd.FontSize{Val=halfPoints.ToString()});if(bold)rp.Append(new Wd.Bold());p.Append(new Wd.Run(rp,new Wd.Text(part){Space=SpaceProcessingModeValues.Preserve}));body.Append(p);}}
 /// <summary>
 /// Adds a heading paragraph and one paragraph per non-empty line. When lines is true, each line
 /// gets a "• " prefix unless it already starts with a bullet or hyphen.
 /// </summary>
 private static void AddDocxSection(Wd.Body body,string heading,string text,bool lines,string font,int bodySize,int headingSize)
 {
  if(string.IsNullOrWhiteSpace(text))return;
  // Spacing is given in twentieths of a point. Border size is in eighths of a point, so 4 draws a
  // half-point grey rule under the heading.
  var h=new Wd.Paragraph(new Wd.ParagraphProperties(
   new Wd.SpacingBetweenLines{Before="150",After="50"},
   new Wd.ParagraphBorders(new Wd.BottomBorder{Val=Wd.BorderValues.Single,Size=4U,Color="808080"})));
  var hr=new Wd.Run(new Wd.RunProperties(new Wd.RunFonts{Ascii=font,HighAnsi=font},new Wd.Bold(),new Wd.FontSize{Val=headingSize.ToString()}),new Wd.Text(heading));
  h.Append(hr);body.Append(h);
  foreach(var raw in text.Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0))
  {
   var p=new Wd.Paragraph(new Wd.ParagraphProperties(new Wd.SpacingBetweenLines{After="35"}));
   var t=lines&&!Regex.IsMatch(raw,@"^[•\-]")?"• "+raw:raw;
   p.Append(new Wd.Run(new Wd.RunProperties(new Wd.RunFonts{Ascii=font,HighAnsi=font},new Wd.FontSize{Val=bodySize.ToString()}),new Wd.Text(t){Space=SpaceProcessingModeValues.Preserve}));
   body.Append(p);
  }
 }
 /// <summary>
 /// PDF counterpart of AddDocxSection. Bulleted lines also get a left indent of 7 or 9 points,
 /// depending on the template. Lines that already start with a bullet or hyphen are written as they
 /// are, with no indent.
 /// </summary>
 private static void AddPdfSection(MigraDocCore.DocumentObjectModel.Section section,string heading,string text,bool bullets,string template){if(string.IsNullOrWhiteSpace(text))return;var compact=template=="compact";var h=section.AddParagraph();h.Format.SpaceBefore=Unit.FromPoint(compact?4:6);h.Format.SpaceAfter=Unit.FromPoint(compact?1:2);h.Format.Font.Bold=true;h.Format.Font.Size=Unit.FromPoint(compact?9:10);h.AddText(heading);foreach(var raw in text.Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0)){var p=section.AddParagraph();p.Format.SpaceAfter=Unit.FromPoint(compact?1:1.5);if(bullets&&!Regex.IsMatch(raw,@"^[•\-]")){p.Format.LeftIndent=Unit.FromPoint(compact?7:9);p.AddText("• "+raw);}else p.AddText(raw);}}
}
