/*
 * Generates interview questions for a job title and description in English, Spanish, French,
 * German, Italian or Portuguese. It first sends a prompt to a language-model service whose address
 * must resolve to the local machine, then cleans its line-per-question reply into questions. If
 * that request fails, times out or yields fewer than eight usable lines, it instead builds
 * questions from fixed localized templates plus keywords mined from the description. Either path
 * returns an anonymous object with a source tag, up to 18 questions and a localized notice.
 * Settings are read from the injected store on every request, and one HttpClient is reused across
 * calls.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bratafen.HireRemote.Services;

public sealed class InterviewPrepService
{
    /// <summary>
    /// Settings store that supplies the model endpoint and model name on each request, so changes
    /// take effect without rebuilding the service.
    /// </summary>
    private readonly DatabaseService _db;
    /// <summary>
    /// Shared client whose two-minute limit bounds each model call; when it expires, the resulting
    /// cancellation is not the caller's token, so the exception filter below routes it to the
    /// offline fallback.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public InterviewPrepService(DatabaseService db) => _db = db;

    /// <summary>
    /// Validates input, then tries the model and falls back to templates on any failure other than
    /// caller cancellation. The ArgumentExceptions are thrown before the try block, so they always
    /// reach the caller. For example, a 39-character description is rejected, while a 40-character
    /// one proceeds.
    /// </summary>
    public async Task<object> GenerateQuestionsAsync(string title, string description, string language, CancellationToken ct = default)
    {
        title = (title ?? "").Trim();
        description = (description ?? "").Trim();
        // Normalizing first means every later switch only ever sees one of the six supported
        // codes.
        language = NormalizeLanguage(language);
        if (title.Length < 2) throw new ArgumentException("Enter a job title.");
        if (description.Length < 40) throw new ArgumentException("Paste more of the job description so HireRemote can tailor the interview questions.");

        // The prompt is in English but names the output language, and the description is capped at
        // 15000 characters to bound request size.
        var prompt = $"You are an expert interview coach. Create exactly 18 realistic interview questions for the job below.\nUse the job description as the primary source. Mix role-specific, technical/functional, behavioral, situational, stakeholder, performance, and remote-work questions where appropriate.\nDo not invent facts about the employer. Do not provide answers. Return one question per line with no headings or commentary.\nWrite all questions in {LanguageName(language)}.\n\nJOB TITLE:\n{title}\n\nJOB DESCRIPTION:\n{Truncate(description, 15000)}";
        try
        {
            // Take(18) caps an over-long reply. A reply with fewer than eight cleaned questions is
            // treated as a failure, and the filter below turns it into the fallback result.
            var results = ParseQuestions(await AskPrivateAiAsync(prompt, ct)).Take(18).ToList();
            if (results.Count < 8) throw new InvalidOperationException("Private AI returned too few usable questions.");
            // The source field is "private_ai" here and "offline_fallback" below, and the notice
            // text is chosen to match it.
            return new { source = "private_ai", questions = results, notice = LocalizedNotice(language, true) };
        }
        // A cancellation by the caller reaches the caller instead of producing fallback questions.
        catch when (!ct.IsCancellationRequested)
        {
            // The fallback list holds at most 17 entries (12 templates plus up to 5 keyword
            // questions), so Take(18) never trims it.
            var fallback = BuildFallback(title, description, language).Take(18).ToList();
            return new { source = "offline_fallback", questions = fallback, notice = LocalizedNotice(language, false) };
        }
    }
    /// <summary>
    /// Posts the prompt as a single non-streaming request and returns the trimmed text of the
    /// reply's "response" string property. Any configuration, HTTP or shape problem surfaces as an
    /// exception for the caller's filter.
    /// </summary>
    private async Task<string> AskPrivateAiAsync(string prompt, CancellationToken ct)
    {
        var baseUrl = _db.GetSetting("ollamaUrl", "http://localhost:11434").TrimEnd('/');
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) throw new InvalidOperationException("Private AI configuration is unavailable.");
        // IsLoopback accepts 127.x.x.x and ::1 addresses, and the explicit host comparison also
        // admits the name "localhost". Any other host is refused before a request is sent, so the
        // prompt never leaves the machine.
        if (!uri.IsLoopback && !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Private AI failed the local-only privacy check.");
        var model = _db.GetSetting("ollamaModel", "llama3.2:3b");
        using var response = await _http.PostAsJsonAsync(baseUrl + "/api/generate", new { model, prompt, stream = false }, ct);
        // A non-success status throws here, which also leads to the fallback.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // An empty reply string is returned as "", which parses to zero questions and therefore
        // triggers the fallback through the count check.
        if (doc.RootElement.TryGetProperty("response", out var text) && text.ValueKind == JsonValueKind.String) return text.GetString()?.Trim() ?? "";
        throw new InvalidOperationException("Private AI returned an unexpected response.");
    }
    /// <summary>
    /// Lazily turns free-form model output into question strings, one per non-empty line, without
    /// limiting how many it yields.
    /// </summary>
    private static IEnumerable<string> ParseQuestions(string text)
    {
        // TrimEntries also strips a trailing '\r', so replies with CRLF line endings split
        // cleanly.
        foreach (var raw in (text ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Strips one leading list marker. For example, "3) How do you test?" becomes "How do
            // you test?" and "- Why remote?" becomes "Why remote?".
            var q = Regex.Replace(raw.Trim(), "^\\s*(?:[-*•]|\\d+[.)])\\s*", "").Trim();
            // Lines shorter than 12 characters after cleaning, such as a stray "Questions:"
            // heading (10 characters), are skipped as unusable.
            if (q.Length < 12) continue;
            // Statements such as "Describe a time you led a team" gain a '?' so every result reads
            // as a question. The full-width mark is accepted too, so such lines are left
            // unchanged.
            if (!q.EndsWith('?') && !q.EndsWith('？')) q += "?";
            yield return q;
        }
    }
    /// <summary>
    /// Builds the offline list from 12 fixed questions in the requested language, two of which
    /// embed the title. Up to five keyword questions follow in keyword-rank order.
    /// </summary>
    private static IEnumerable<string> BuildFallback(string title, string description, string language)
    {
        var keywords = ExtractKeywords(description, 5);
        var fallback = language switch
        {
            "es" => new List<string>
            {
                $"¿Qué experiencia te prepara mejor para el puesto de {title}?",
                $"¿Por qué te interesa este puesto de {title}?",
                "¿Qué logro reciente demuestra mejor tu capacidad para tener éxito en este puesto?",
                "Cuéntame sobre una situación en la que resolviste un problema complejo relacionado con tu trabajo.",
                "Describe una ocasión en la que tuviste que aprender una habilidad nueva rápidamente.",
                "¿Cómo priorizas cuando varias tareas importantes compiten por tu atención?",
                "Cuéntame sobre un desacuerdo con un compañero o parte interesada y cómo lo resolviste.",
                "Describe una decisión que tomaste con información incompleta.",
                "¿Cómo mides si tu trabajo está teniendo el impacto esperado?",
                "¿Cómo comunicas avances, riesgos y bloqueos a un equipo distribuido?",
                "¿Qué parte de esta descripción del puesto crees que sería más desafiante y cómo la abordarías?",
                "¿Qué preguntas harías durante tus primeras semanas para entender las prioridades del puesto?"
            },
            "fr" => new List<string>
            {
                $"Quelle expérience vous prépare le mieux au poste de {title} ?",
                $"Pourquoi ce poste de {title} vous intéresse-t-il ?",
                "Quelle réalisation récente démontre le mieux votre capacité à réussir dans ce poste ?",
                "Parlez-moi d’une situation où vous avez résolu un problème complexe lié à votre travail.",
                "Décrivez une situation où vous avez dû apprendre rapidement une nouvelle compétence.",
                "Comment établissez-vous vos priorités lorsque plusieurs tâches importantes se concurrencent ?",
                "Parlez-moi d’un désaccord avec un collègue ou une partie prenante et de la façon dont vous l’avez géré.",
                "Décrivez une décision prise avec des informations incomplètes.",
                "Comment mesurez-vous l’impact de votre travail ?",
                "Comment communiquez-vous les progrès, risques et blocages à une équipe distribuée ?",
                "Quelle partie de cette description de poste vous semblerait la plus difficile et comment l’aborderiez-vous ?",
                "Quelles questions poseriez-vous pendant vos premières semaines pour comprendre les priorités du poste ?"
            },
            "de" => new List<string>
            {
                $"Welche Erfahrung bereitet Sie am besten auf die Position {title} vor?",
                $"Warum interessiert Sie die Position {title}?",
                "Welche aktuelle Leistung zeigt am besten, dass Sie in dieser Rolle erfolgreich sein können?",
                "Erzählen Sie von einer Situation, in der Sie ein komplexes arbeitsbezogenes Problem gelöst haben.",
                "Beschreiben Sie eine Situation, in der Sie sehr schnell eine neue Fähigkeit erlernen mussten.",
                "Wie priorisieren Sie, wenn mehrere wichtige Aufgaben gleichzeitig Aufmerksamkeit verlangen?",
                "Erzählen Sie von einer Meinungsverschiedenheit mit einem Kollegen oder Stakeholder und wie Sie damit umgegangen sind.",
                "Beschreiben Sie eine Entscheidung, die Sie mit unvollständigen Informationen treffen mussten.",
                "Wie messen Sie, ob Ihre Arbeit die gewünschte Wirkung erzielt?",
                "Wie kommunizieren Sie Fortschritt, Risiken und Blockaden in einem verteilten Team?",
                "Welcher Teil dieser Stellenbeschreibung wäre für Sie am anspruchsvollsten und wie würden Sie ihn angehen?",
                "Welche Fragen würden Sie in den ersten Wochen stellen, um die Prioritäten der Rolle zu verstehen?"
            },
            "it" => new List<string>
            {
                $"Quale esperienza ti prepara meglio per il ruolo di {title}?",
                $"Perché ti interessa il ruolo di {title}?",
                "Quale risultato recente dimostra meglio che puoi avere successo in questo ruolo?",
                "Raccontami di una situazione in cui hai risolto un problema complesso legato al lavoro.",
                "Descrivi una situazione in cui hai dovuto imparare rapidamente una nuova competenza.",
                "Come stabilisci le priorità quando più attività importanti richiedono attenzione?",
                "Raccontami di un disaccordo con un collega o stakeholder e di come lo hai gestito.",
                "Descrivi una decisione presa con informazioni incomplete.",
                "Come misuri se il tuo lavoro sta producendo l’impatto previsto?",
                "Come comunichi progressi, rischi e blocchi in un team distribuito?",
                "Quale parte di questa descrizione del lavoro sarebbe più impegnativa per te e come la affronteresti?",
                "Quali domande faresti nelle prime settimane per capire le priorità del ruolo?"
            },
            "pt" => new List<string>
            {
                $"Qual experiência prepara você melhor para a função de {title}?",
                $"Por que você se interessa pela função de {title}?",
                "Qual realização recente demonstra melhor sua capacidade de ter sucesso nesta função?",
                "Conte sobre uma situação em que você resolveu um problema complexo relacionado ao trabalho.",
                "Descreva uma situação em que precisou aprender uma nova habilidade rapidamente.",
                "Como você prioriza quando várias tarefas importantes competem pela sua atenção?",
                "Conte sobre um desacordo com um colega ou stakeholder e como você lidou com ele.",
                "Descreva uma decisão tomada com informações incompletas.",
                "Como você mede se o seu trabalho está gerando o impacto esperado?",
                "Como você comunica progresso, riscos e bloqueios em uma equipe distribuída?",
                "Qual parte desta descrição de vaga seria mais desafiadora para você e como a abordaria?",
                "Que perguntas você faria nas primeiras semanas para entender as prioridades da função?"
            },
            _ => new List<string>
            {
                $"What experience best prepares you for the {title} role?",
                $"Why are you interested in this {title} position?",
                "Which recent accomplishment best demonstrates that you can succeed in this role?",
                "Tell me about a time you solved a complex problem related to your work.",
                "Describe a time you had to learn a new skill quickly.",
                "How do you prioritize when several important tasks compete for your attention?",
                "Tell me about a disagreement with a coworker or stakeholder and how you handled it.",
                "Describe a decision you made with incomplete information.",
                "How do you measure whether your work is having the intended impact?",
                "How do you communicate progress, risks, and blockers on a distributed team?",
                "Which part of this job description would be most challenging for you, and how would you approach it?",
                "What questions would you ask during your first few weeks to understand the role’s priorities?"
            }
        };
        foreach (var keyword in keywords)
            fallback.Add(KeywordQuestion(keyword, language));
        // Case-insensitive de-duplication keeps the first occurrence, so the template questions
        // stay ahead of keyword questions.
        return fallback.Distinct(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The keyword appears twice in the sentence exactly as extracted, which is lower-case because
    /// of the extraction step.
    /// </summary>
    private static string KeywordQuestion(string keyword, string language) => language switch
    {
        "es" => $"La descripción menciona {keyword}. ¿Cómo has utilizado o trabajado con {keyword} en una situación real?",
        "fr" => $"La description mentionne {keyword}. Comment avez-vous utilisé ou travaillé avec {keyword} dans une situation réelle ?",
        "de" => $"Die Stellenbeschreibung nennt {keyword}. Wie haben Sie {keyword} in einer realen Arbeitssituation eingesetzt?",
        "it" => $"La descrizione menziona {keyword}. Come hai utilizzato o gestito {keyword} in una situazione reale?",
        "pt" => $"A descrição menciona {keyword}. Como você usou ou trabalhou com {keyword} em uma situação real?",
        _ => $"The job description mentions {keyword}. How have you used or worked with {keyword} in a real situation?"
    };
    /// <summary>
    /// Ranks candidate terms in the description by frequency, breaking ties by longer term, and
    /// returns up to max of them.
    /// </summary>
    private static IReadOnlyList<string> ExtractKeywords(string text, int max)
    {
        // Common filler words are excluded so they cannot outrank real skills in the frequency
        // count.
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "about", "after", "also", "and", "are", "been", "being", "company", "from", "have", "into", "job", "other", "remote", "role", "that", "their", "they", "this", "will", "with", "work", "working", "years", "your" };
        // The pattern accepts tokens of at least four characters that start with a letter and may
        // contain digits, '+', '#', '.' or '-', so terms like "node.js" or "c++17" stay whole.
        // Lower-casing first means "Python" and "python" count as one term.
        return Regex.Matches((text ?? "").ToLowerInvariant(), "\\b[a-z][a-z0-9+#.-]{3,}\\b")
            .Select(m => m.Value.Trim('.', '-', '#'))
            .Where(w => w.Length >= 4 && !stop.Contains(w))
            .GroupBy(w => w, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .Select(g => g.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }
    /// <summary>
    /// Picks the notice that matches the result source: ai is true for model output and false for
    /// the offline templates.
    /// </summary>
    private static string LocalizedNotice(string language, bool ai) => language switch
    {
        "es" => ai ? "Preguntas creadas con asistencia privada de IA a partir de la descripción del puesto." : "La IA privada no estaba disponible; HireRemote creó las preguntas localmente a partir del título y la descripción.",
        "fr" => ai ? "Questions créées avec l’assistance IA privée à partir de la description du poste." : "L’IA privée était indisponible ; HireRemote a créé les questions localement à partir du titre et de la description.",
        "de" => ai ? "Fragen wurden mit privater KI-Unterstützung aus der Stellenbeschreibung erstellt." : "Private KI war nicht verfügbar; HireRemote hat die Fragen lokal aus Titel und Beschreibung erstellt.",
        "it" => ai ? "Domande create con assistenza IA privata in base alla descrizione del lavoro." : "L’IA privata non era disponibile; HireRemote ha creato le domande localmente dal titolo e dalla descrizione.",
        "pt" => ai ? "Perguntas criadas com assistência privada de IA a partir da descrição da vaga." : "A IA privada não estava disponível; o HireRemote criou as perguntas localmente a partir do cargo e da descrição.",
        _ => ai ? "Questions created with private AI assistance using the job description." : "Private AI was unavailable, so HireRemote created role-focused questions locally from the title and description."
    };
    /// <summary>
    /// Any unsupported, blank or null code becomes "en". For example, " ES " becomes "es" and "ja"
    /// becomes "en".
    /// </summary>
    private static string NormalizeLanguage(string language)
    {
        var normalized = (language ?? "").Trim().ToLowerInvariant();
        return normalized is "es" or "fr" or "de" or "it" or "pt" ? normalized : "en";
    }
    /// <summary>
    /// English language names are used because they are inserted into the English-language prompt.
    /// </summary>
    private static string LanguageName(string language) => language switch
    {
        "es" => "Spanish",
        "fr" => "French",
        "de" => "German",
        "it" => "Italian",
        "pt" => "Portuguese",
        _ => "English"
    };
    /// <summary>
    /// Cuts text to its first max characters. Text at or under the limit is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..max];
}
