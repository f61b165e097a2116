/*
 * Tests the résumé service and interview preparation: text extraction by file type, the local
 * score with its rating, tips and keywords, and each AI path. Each AI path runs both with the
 * local model reachable and after UseOfflineAi. When the model answers, the returned text starts
 * with the instruction the service sent, so the asserts check the prompt and its language line.
 * Without the model, each path falls back to local output and says so in a status or source field.
 */
using Bratafen.HireRemote.Services;
using Xunit;

namespace Bratafen.HireRemote.Tests;

/// <summary>
/// The AI paths reach the AI stand-in of stubs/standins.py on the default ollamaUrl.
/// </summary>
public class ResumeTests
{
    [Fact]
    public void ExtractText_ReadsTextMarkdownAndRtf_AndRefusesOtherFiles()
    {
        using var home = new TestHome();
        // The extension check ignores case: .TXT reads like .txt, and the text comes back
        // unchanged.
        Assert.Equal(TestHome.SampleResume, home.Resumes.ExtractText(home.WriteFile("cv.TXT", TestHome.SampleResume)));
        Assert.Equal("# Jane Doe", home.Resumes.ExtractText(home.WriteFile("cv.md", "# Jane Doe")));
        // The RTF carries a font table, a stylesheet, a hex escape and escaped braces. Only the
        // visible words may remain, with \par as a line break and \'e9 read as é.
        var rtf = home.Resumes.ExtractText(home.WriteFile("cv.rtf", @"{\rtf1\ansi{\fonttbl{\f0\fswiss Arial;}}{\stylesheet{\s0 Normal;}}\f0 Jane Doe\par Caf\'e9 owner \{since 2019\}\par}"));
        Assert.Contains("Café owner since 2019", rtf);
        Assert.StartsWith("Jane Doe\n", rtf);
        // Unsupported types and missing files raise different exceptions.
        Assert.Throws<NotSupportedException>(() => home.Resumes.ExtractText(home.WriteFile("cv.odt", "x")));
        Assert.Throws<FileNotFoundException>(() => home.Resumes.ExtractText(Path.Combine(home.Folder, "none.pdf")));
    }

    [Fact]
    public void Analyze_ScoresLocally_WithRatingTipsAndKeywords()
    {
        using var home = new TestHome();
        var analysis = TestHome.Json(home.Resumes.Analyze(TestHome.SampleResume));

        // 35 + experience 13 + education 7 + email 5 + phone 4 + quantified lines 8.
        Assert.Equal(72, analysis.GetProperty("score").GetInt32());
        // A score of 72 falls in the Good band.
        Assert.Equal("Good", analysis.GetProperty("rating").GetString());
        var tips = analysis.GetProperty("tips").EnumerateArray().Select(t => t.GetString()).ToList();
        Assert.Contains(tips, t => t!.StartsWith("Add a focused Skills"));
        Assert.Contains(tips, t => t!.StartsWith("Start more bullets"));
        Assert.Contains("kubernetes", analysis.GetProperty("keywords").EnumerateArray().Select(k => k.GetString()));
        // Text with too little content is refused, here one short line padded with whitespace and
        // blank lines.
        Assert.Throws<ArgumentException>(() => home.Resumes.Analyze("Jane Doe, engineer.   \n\n\n   "));
    }

    /// <summary>
    /// Reads analysis_json from the most recently inserted résumé row straight from the database,
    /// to check what AnalyzeFileAsync stored.
    /// </summary>
    private static string StoredAnalysis(TestHome home)
    {
        using var connection = home.Db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT analysis_json FROM resumes ORDER BY id DESC LIMIT 1;";
        return (string)command.ExecuteScalar()!;
    }

    [Fact]
    public async Task AnalyzeFile_WithoutAi_KeepsTheLocalAnalysis_AndStoresIt()
    {
        using var home = new TestHome();
        home.UseOfflineAi();
        // With the model offline, the result says ai_unavailable yet keeps the full local score of
        // 72.
        var result = TestHome.Json(await home.Resumes.AnalyzeFileAsync(home.WriteFile("jane.txt", TestHome.SampleResume), useLocalAi: true));

        Assert.Equal("ai_unavailable", result.GetProperty("aiStatus").GetString());
        Assert.Equal(72, result.GetProperty("analysis").GetProperty("score").GetInt32());
        Assert.Contains("\"aiStatus\":\"ai_unavailable\"", StoredAnalysis(home));
    }

    [Fact]
    public async Task AnalyzeFile_WithAi_AddsItsFeedback_AndStoresIt()
    {
        using var home = new TestHome();
        // The language code "fr" becomes a written instruction to answer in French.
        var result = TestHome.Json(await home.Resumes.AnalyzeFileAsync(home.WriteFile("jane.txt", TestHome.SampleResume), useLocalAi: true, "fr"));

        Assert.Equal("ai_used", result.GetProperty("aiStatus").GetString());
        var feedback = result.GetProperty("aiFeedback").GetString()!;
        Assert.StartsWith("You are a professional resume reviewer.", feedback);
        Assert.Contains("Write the feedback in French.", feedback);
        Assert.Contains("\"aiStatus\":\"ai_used\"", StoredAnalysis(home));
    }

    [Fact]
    public async Task Ai_ThatIsNotOnThisComputer_IsNeverAsked()
    {
        using var home = new TestHome();
        home.Db.SetSetting("ollamaUrl", "http://ai.example.com:11434");

        // A non-local ollamaUrl is refused with an InvalidOperationException naming the local-only
        // privacy check. Interview questions under the same setting fall back offline instead of
        // throwing.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => home.Resumes.AskLocalAiAsync("résumé text"));
        Assert.Contains("local-only privacy check", refused.Message);
        Assert.Equal("offline_fallback", TestHome.Json(await new InterviewPrepService(home.Db).GenerateQuestionsAsync("Nurse", new string('x', 50), "en")).GetProperty("source").GetString());
    }

    [Fact]
    public async Task GenerateResume_WithoutAi_GivesTheTemplateWithTheNotes()
    {
        using var home = new TestHome();
        home.UseOfflineAi();
        // Without the model, the template starts with a placeholder name and includes the notes
        // verbatim.
        var result = TestHome.Json(await home.Resumes.GenerateResumeAsync("Backend engineer, 7 years of Python"));

        Assert.Equal("offline_template", result.GetProperty("aiStatus").GetString());
        var resume = result.GetProperty("resume").GetString()!;
        Assert.StartsWith("[YOUR NAME]", resume);
        Assert.Contains("Backend engineer, 7 years of Python", resume);
        // Whitespace-only notes are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => home.Resumes.GenerateResumeAsync(" "));
    }

    [Fact]
    public async Task GenerateResume_WithAi_ReturnsTheModelsText()
    {
        using var home = new TestHome();
        var result = TestHome.Json(await home.Resumes.GenerateResumeAsync("Backend engineer, 7 years of Python", "es"));

        Assert.Equal("private_ai", result.GetProperty("aiStatus").GetString());
        var resume = result.GetProperty("resume").GetString()!;
        Assert.StartsWith("Create a professional ATS-friendly resume", resume);
        // The notes come last in the prompt, so the returned text ends with them.
        Assert.EndsWith("Backend engineer, 7 years of Python", resume);
    }

    private const string JobDescription = "Run Kubernetes clusters for our platform team.\nWrite Terraform modules and review Terraform plans.\nJoin the weekly on-call rotation.";

    [Fact]
    public async Task Questions_WithoutAi_AreBuiltInAndInTheChosenLanguage()
    {
        using var home = new TestHome();
        home.UseOfflineAi();
        var interviews = new InterviewPrepService(home.Db);
        // The role and language are trimmed, and the language matches without case, so " DE "
        // gives German questions that name the role.
        var result = TestHome.Json(await interviews.GenerateQuestionsAsync(" Platform Engineer ", JobDescription, " DE "));

        Assert.Equal("offline_fallback", result.GetProperty("source").GetString());
        var questions = result.GetProperty("questions").EnumerateArray().Select(q => q.GetString()!).ToList();
        Assert.Equal("Welche Erfahrung bereitet Sie am besten auf die Position Platform Engineer vor?", questions[0]);
        // The test allows 13 to 17 built-in questions.
        Assert.InRange(questions.Count, 13, 17);
        // The term terraform, which appears twice in the description, is quoted in lower case in
        // its question.
        Assert.Contains("Die Stellenbeschreibung nennt terraform. Wie haben Sie terraform in einer realen Arbeitssituation eingesetzt?", questions);
        // A one-letter role and a description under the minimum length are both refused.
        await Assert.ThrowsAsync<ArgumentException>(() => interviews.GenerateQuestionsAsync("P", JobDescription, "en"));
        await Assert.ThrowsAsync<ArgumentException>(() => interviews.GenerateQuestionsAsync("Platform Engineer", "Too short.", "en"));
    }

    [Fact]
    public async Task Questions_WithAi_AreParsedFromItsAnswer()
    {
        using var home = new TestHome();
        var result = TestHome.Json(await new InterviewPrepService(home.Db).GenerateQuestionsAsync("Platform Engineer", JobDescription, "it"));

        Assert.Equal("private_ai", result.GetProperty("source").GetString());
        var questions = result.GetProperty("questions").EnumerateArray().Select(q => q.GetString()!).ToList();
        // The parsed answer must give 8 to 18 questions, each ending in a question mark. The
        // prompt's language line comes back as one of them with a ? appended, so lines without a
        // question mark gain one.
        Assert.InRange(questions.Count, 8, 18);
        Assert.All(questions, q => Assert.EndsWith("?", q));
        Assert.Contains("Write all questions in Italian.?", questions);
    }
}
