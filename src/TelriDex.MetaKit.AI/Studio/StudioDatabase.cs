/*
 * Persists studio conversations, messages, strategies and their versions in one local SQLite file.
 * Each call opens a fresh connection through Execute or Query, which bind named parameters and
 * turn null into SQL NULL. The constructor creates the schema idempotently, and foreign keys make
 * deleting a conversation or a strategy cascade to its messages or versions. Message seq and
 * version number are computed in SQL as the parent's maximum plus one. SaveStrategy runs its two
 * inserts in one transaction, while SaveMessage and DeleteStrategy issue separate statements.
 * Import goes through SaveStrategy once per version, so it follows the same numbering rules.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Core.Common;

namespace TelriDex.MetaKit.AI.Studio;

/// <summary>
/// studio.db (SQLite, under <see cref="AppPaths.Root"/>): conversations with their messages and editor code,
/// strategies with numbered versions, message ratings.
/// </summary>
public sealed class StudioDatabase
{
    /// <summary>The "format" of an exported strategy file.</summary>
    public const string ExportFormat = "telridex.metakit.strategy";

    private readonly string _connectionString;

    public StudioDatabase(AppPaths paths)
    {
        // ForeignKeys = true makes every connection opened from this string turn on SQLite's
        // foreign-key enforcement, which is off by default. Without it the ON DELETE CASCADE
        // clauses would not run.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(paths.Root, "studio.db"), ForeignKeys = true }.ToString();
        // Microsoft.Data.Sqlite runs every statement in the command text, so one call sets WAL
        // mode, which stays in the file, and creates any missing table or index. Rerunning it on
        // an existing database changes nothing.
        Execute("""
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS conversations (id TEXT PRIMARY KEY, title TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
                pinned INTEGER NOT NULL DEFAULT 0, strategy_id TEXT, editor_code TEXT NOT NULL DEFAULT '', purpose TEXT);
            CREATE TABLE IF NOT EXISTS messages (id TEXT PRIMARY KEY, conversation_id TEXT NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
                seq INTEGER NOT NULL, role TEXT NOT NULL, created_at TEXT NOT NULL, parts TEXT NOT NULL, usage TEXT, rating INTEGER NOT NULL DEFAULT 0,
                rating_comment TEXT, error TEXT);
            CREATE TABLE IF NOT EXISTS strategies (id TEXT PRIMARY KEY, name TEXT NOT NULL, purpose TEXT NOT NULL, description TEXT, tags TEXT NOT NULL,
                created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS strategy_versions (id TEXT PRIMARY KEY, strategy_id TEXT NOT NULL REFERENCES strategies(id) ON DELETE CASCADE,
                number INTEGER NOT NULL, code TEXT NOT NULL, created_at TEXT NOT NULL, source TEXT NOT NULL, note TEXT);
            CREATE INDEX IF NOT EXISTS ix_messages ON messages(conversation_id, seq);
            CREATE INDEX IF NOT EXISTS ix_versions ON strategy_versions(strategy_id, number);
            """);
    }

    /// <summary>
    /// Local time with its UTC offset, in round-trip format. The ORDER BY clauses compare these
    /// values as text.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("o");
    /// <summary>
    /// The first 12 hex characters of a GUID formatted without dashes.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    // ---- Conversations -------------------------------------------------------

    public List<ConversationModel> ListConversations() =>
        Query("SELECT * FROM conversations ORDER BY pinned DESC, updated_at DESC", ReadConversation);

    public ConversationModel? GetConversation(string id, bool withMessages)
    {
        // Returns null for an unknown id. Messages are loaded only when the row exists and they
        // were asked for.
        var c = Query("SELECT * FROM conversations WHERE id = $id", ReadConversation, ("$id", id)).FirstOrDefault();
        if (c is not null && withMessages) c.Messages = Messages(id);
        return c;
    }

    public ConversationModel CreateConversation(string? title, string? strategyId, string code, string? purpose)
    {
        string id = NewId(), now = Now();
        // Created and updated times are both set to now, and pinned takes its column default of 0.
        // The default title must match the literal that SaveMessage checks before replacing a
        // title with the first words of a message.
        Execute("INSERT INTO conversations (id, title, created_at, updated_at, strategy_id, editor_code, purpose) VALUES ($id, $t, $n, $n, $s, $c, $p)",
            ("$id", id), ("$t", string.IsNullOrWhiteSpace(title) ? "Hội thoại mới" : title.Trim()), ("$n", now), ("$s", strategyId), ("$c", code), ("$p", purpose));
        return GetConversation(id, true)!;
    }

    /// <summary>
    /// Require turns "no row updated" into a not-found StudioException. The title is trimmed but
    /// not checked for emptiness.
    /// </summary>
    public void RenameConversation(string id, string title) =>
        Require(Execute("UPDATE conversations SET title = $t WHERE id = $id", ("$id", id), ("$t", title.Trim())), "ai.conversationNotFound");

    public void PinConversation(string id, bool pinned) =>
        Require(Execute("UPDATE conversations SET pinned = $p WHERE id = $id", ("$id", id), ("$p", pinned)), "ai.conversationNotFound");

    /// <summary>
    /// Deleting an unknown id does nothing. Messages of the conversation go with it through the
    /// cascade.
    /// </summary>
    public void DeleteConversation(string id) => Execute("DELETE FROM conversations WHERE id = $id", ("$id", id));

    /// <summary>Stores the editor content; a null purpose keeps the one stored.</summary>
    public void SaveEditor(string conversationId, string code, string? purpose) =>
        Require(Execute("UPDATE conversations SET editor_code = $c, purpose = COALESCE($p, purpose), updated_at = $n WHERE id = $id",
            ("$id", conversationId), ("$c", code), ("$p", purpose), ("$n", Now())), "ai.conversationNotFound");

    /// <summary>
    /// No not-found check, and updated_at is left unchanged, so linking does not reorder the list.
    /// </summary>
    public void SetConversationStrategy(string conversationId, string strategyId) =>
        Execute("UPDATE conversations SET strategy_id = $s WHERE id = $id", ("$id", conversationId), ("$s", strategyId));

    /// <summary>
    /// The most recently updated conversation linked to the strategy, or null when there is none.
    /// </summary>
    public string? LatestConversationOfStrategy(string strategyId) =>
        Query("SELECT id FROM conversations WHERE strategy_id = $s ORDER BY updated_at DESC LIMIT 1", r => r.GetString(0), ("$s", strategyId)).FirstOrDefault();

    // ---- Messages ------------------------------------------------------------

    public List<ChatMessageModel> Messages(string conversationId) =>
        Query("SELECT id, role, created_at, parts, usage, rating, error FROM messages WHERE conversation_id = $c ORDER BY seq", r => new ChatMessageModel
        {
            Id = r.GetString(0),
            Role = r.GetString(1),
            CreatedAt = r.GetString(2),
            Parts = JsonSerializer.Deserialize<List<MessagePartModel>>(r.GetString(3), JsonDefaults.Web) ?? new(),
            Usage = r.IsDBNull(4) ? null : JsonSerializer.Deserialize<TokenUsageModel>(r.GetString(4), JsonDefaults.Web),
            Rating = r.GetInt32(5),
            Error = r.IsDBNull(6) ? null : r.GetString(6),
        }, ("$c", conversationId));

    /// <summary>Adds or replaces a message; the conversation moves to the top, and an untitled one takes its first words as title.</summary>
    public void SaveMessage(string conversationId, ChatMessageModel m)
    {
        string parts = JsonSerializer.Serialize(m.Parts, JsonDefaults.Web);
        string? usage = m.Usage is null ? null : JsonSerializer.Serialize(m.Usage, JsonDefaults.Web);
        // An existing message has only its parts, usage and error replaced. Its role, created_at,
        // seq and rating stay as they were, and the conversationId argument is not checked. A
        // count of 0 means the id is new.
        int changed = Execute("UPDATE messages SET parts = $p, usage = $u, error = $e WHERE id = $id", ("$id", m.Id), ("$p", parts), ("$u", usage), ("$e", m.Error));
        // The new message's seq is computed in the same statement, so the first message of a
        // conversation gets 1 and the next ones follow in order.
        if (changed == 0)
            Execute("""
                INSERT INTO messages (id, conversation_id, seq, role, created_at, parts, usage, error)
                VALUES ($id, $c, (SELECT COALESCE(MAX(seq), 0) + 1 FROM messages WHERE conversation_id = $c), $r, $n, $p, $u, $e)
                """, ("$id", m.Id), ("$c", conversationId), ("$r", m.Role), ("$n", m.CreatedAt), ("$p", parts), ("$u", usage), ("$e", m.Error));
        // Only the first text part of a user message supplies a title. Line breaks become spaces
        // and the result is trimmed. A 75-character text is cut to 60 characters plus an ellipsis.
        string? firstWords = m.Role == "user" ? m.Parts.FirstOrDefault(p => p.Type == "text")?.Text?.ReplaceLineEndings(" ").Trim() : null;
        if (firstWords is { Length: > 60 }) firstWords = firstWords[..60] + "…";
        // Every save moves the conversation to the top by updated_at. The title changes only while
        // it is still the default and the candidate is non-empty, so a renamed conversation keeps
        // its name.
        Execute("UPDATE conversations SET updated_at = $n, title = CASE WHEN title = 'Hội thoại mới' AND $w IS NOT NULL AND $w <> '' THEN $w ELSE title END WHERE id = $c",
            ("$c", conversationId), ("$n", Now()), ("$w", firstWords));
    }

    /// <summary>
    /// The comment is stored, but Messages does not read it back.
    /// </summary>
    public void Rate(string messageId, int rating, string? comment) =>
        Require(Execute("UPDATE messages SET rating = $r, rating_comment = $c WHERE id = $id", ("$id", messageId), ("$r", rating), ("$c", comment)), "ai.messageNotFound");

    // ---- Strategies ----------------------------------------------------------

    /// <param name="latestRun">The latest run of a strategy id (RunService.Latest), shown beside it.</param>
    public List<StrategyModel> ListStrategies(Func<string, object?> latestRun)
    {
        var list = Query("SELECT * FROM strategies ORDER BY updated_at DESC", ReadStrategy);
        foreach (var s in list)
        {
            // The list shows only each strategy's newest version and its latest run, with one
            // extra query and one callback per strategy.
            s.Versions = Versions(s.Id, 1);
            s.LatestRun = latestRun(s.Id);
        }
        return list;
    }

    public StrategyModel? GetStrategy(string id)
    {
        var s = Query("SELECT * FROM strategies WHERE id = $id", ReadStrategy, ("$id", id)).FirstOrDefault();
        // int.MaxValue as LIMIT loads every version, newest first.
        if (s is not null) s.Versions = Versions(id, int.MaxValue);
        return s;
    }

    /// <summary>Creates the strategy (no or unknown id) or adds the next numbered version to it.</summary>
    public StrategyModel SaveStrategy(SaveStrategyParamsModel p)
    {
        string now = Now();
        // A given id is reused only when that strategy exists. An unknown id is not used as is and
        // gets a fresh one.
        string id = p.Id is { Length: > 0 } && GetStrategy(p.Id) is not null ? p.Id : NewId();
        // A purpose that PurposeClassifier rejects, including an empty one, is replaced by one
        // classified from the code.
        string purpose = PurposeClassifier.IsValid(p.Purpose) ? p.Purpose : PurposeClassifier.Classify(p.Code);
        string name = string.IsNullOrWhiteSpace(p.Name) ? "Chiến lược " + DateTime.Now.ToString("dd/MM HH:mm") : p.Name.Trim();
        // Null tags serialize as an empty list, but $hasTags keeps an existing strategy's tags
        // from being overwritten in that case.
        string tags = JsonSerializer.Serialize(p.Tags ?? new List<string>(), JsonDefaults.Web);
        using var db = Open();
        using var tx = db.BeginTransaction();
        // On an existing id, created_at is kept and name and purpose are always overwritten. A
        // blank name therefore becomes the generated timestamp name. Description changes only when
        // one is given.
        Execute(db, """
            INSERT INTO strategies (id, name, purpose, description, tags, created_at, updated_at) VALUES ($id, $name, $p, $d, $t, $n, $n)
            ON CONFLICT(id) DO UPDATE SET name = $name, purpose = $p, description = COALESCE($d, description),
                tags = CASE WHEN $hasTags THEN $t ELSE tags END, updated_at = $n
            """, ("$id", id), ("$name", name), ("$p", purpose), ("$d", p.Description), ("$t", tags), ("$hasTags", p.Tags is not null), ("$n", now));
        // The version number is the strategy's maximum plus one, so versions 1 and 2 lead to 3.
        // Source defaults to user.
        Execute(db, """
            INSERT INTO strategy_versions (id, strategy_id, number, code, created_at, source, note)
            VALUES ($v, $id, (SELECT COALESCE(MAX(number), 0) + 1 FROM strategy_versions WHERE strategy_id = $id), $c, $n, $s, $note)
            """, ("$v", NewId()), ("$id", id), ("$c", p.Code), ("$n", now), ("$s", p.Source ?? "user"), ("$note", p.Note));
        // Both inserts commit together. If either throws, disposing the uncommitted transaction
        // rolls it back.
        tx.Commit();
        // The result is read back on a new connection after the commit, so it includes the new
        // version.
        return GetStrategy(id)!;
    }

    public void RenameStrategy(string id, string name) =>
        Require(Execute("UPDATE strategies SET name = $name, updated_at = $n WHERE id = $id", ("$id", id), ("$name", name.Trim()), ("$n", Now())), "strategy.notFound");

    public void DeleteStrategy(string id)
    {
        // conversations.strategy_id has no foreign key, so links are cleared by hand before the
        // delete. The delete then cascades to the versions.
        Execute("UPDATE conversations SET strategy_id = NULL WHERE strategy_id = $id", ("$id", id));
        Execute("DELETE FROM strategies WHERE id = $id", ("$id", id));
    }

    /// <summary>The strategy file (JSON): name, purpose, description, tags and every version.</summary>
    public string ExportStrategy(string id)
    {
        var s = GetStrategy(id) ?? throw new StudioException("strategy.notFound", "Không tìm thấy chiến lược.");
        // Versions are written oldest first without their ids or strategy id, so an import always
        // creates new ids.
        var file = new JsonObject
        {
            ["format"] = ExportFormat,
            ["version"] = 1,
            ["exportedAt"] = Now(),
            ["strategy"] = JsonSerializer.SerializeToNode(new { s.Name, s.Purpose, s.Description, s.Tags, s.CreatedAt, Versions = s.Versions.OrderBy(v => v.Number).Select(v => new { v.Number, v.Code, v.CreatedAt, v.Source, v.Note }) }, JsonDefaults.Web),
        };
        return file.ToJsonString(JsonDefaults.WebIndented);
    }

    /// <summary>Imports a strategy file (<c>.json</c>, every version in order) or plain AFL (one version named after the file).</summary>
    public StrategyModel ImportStrategy(string fileName, string content)
    {
        // Any file that is not .json is taken as AFL code and becomes one version named after the
        // file.
        if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            return SaveStrategy(new SaveStrategyParamsModel { Name = name, Code = content, Purpose = PurposeClassifier.Classify(content), Source = "import", Note = "Nhập từ " + fileName });
        }

        JsonNode? root;
        try { root = JsonNode.Parse(content); }
        catch (JsonException ex) { throw new StudioException("strategy.invalidFile", "File chiến lược không hợp lệ: " + ex.Message); }
        // The file must carry the export format, a strategy object and a non-empty versions array,
        // or it is rejected as invalid.
        if ((string?)root?["format"] != ExportFormat || root["strategy"] is not JsonObject s || s["versions"] is not JsonArray { Count: > 0 } versions)
            throw new StudioException("strategy.invalidFile", "File không phải chiến lược TelriDex MetaKit.");

        StrategyModel? saved = null;
        // The first call has no id and creates the strategy. Later calls pass its id, so versions
        // are appended as 1..n in file order. Each version is saved in its own transaction, gets
        // the current time and the source import, and has name, purpose and tags applied again.
        foreach (var v in versions)
            saved = SaveStrategy(new SaveStrategyParamsModel
            {
                Id = saved?.Id,
                Name = (string?)s["name"] ?? Path.GetFileNameWithoutExtension(fileName),
                Purpose = (string?)s["purpose"] ?? "",
                Description = (string?)s["description"],
                Tags = s["tags"]?.Deserialize<List<string>>(JsonDefaults.Web),
                Code = (string?)v?["code"] ?? "",
                Note = (string?)v?["note"],
                Source = "import",
            });
        return saved!;
    }

    /// <summary>
    /// Newest first, capped at limit. With limit 1 this is just the latest version.
    /// </summary>
    private List<StrategyVersionModel> Versions(string strategyId, int limit) =>
        Query("SELECT id, strategy_id, number, code, created_at, source, note FROM strategy_versions WHERE strategy_id = $s ORDER BY number DESC LIMIT $l",
            r => new StrategyVersionModel
            {
                Id = r.GetString(0), StrategyId = r.GetString(1), Number = r.GetInt32(2), Code = r.GetString(3),
                CreatedAt = r.GetString(4), Source = r.GetString(5), Note = r.IsDBNull(6) ? null : r.GetString(6),
            }, ("$s", strategyId), ("$l", limit));

    // ---- SQLite --------------------------------------------------------------

    private static ConversationModel ReadConversation(SqliteDataReader r) => new()
    {
        Id = (string)r["id"], Title = (string)r["title"], CreatedAt = (string)r["created_at"], UpdatedAt = (string)r["updated_at"],
        Pinned = (long)r["pinned"] != 0, StrategyId = r["strategy_id"] as string, EditorCode = (string)r["editor_code"], Purpose = r["purpose"] as string,
    };

    /// <summary>
    /// Tags are stored as a JSON array, and a null result is read as an empty list.
    /// </summary>
    private static StrategyModel ReadStrategy(SqliteDataReader r) => new()
    {
        Id = (string)r["id"], Name = (string)r["name"], Purpose = (string)r["purpose"], Description = r["description"] as string,
        Tags = JsonSerializer.Deserialize<List<string>>((string)r["tags"], JsonDefaults.Web) ?? new(),
        CreatedAt = (string)r["created_at"], UpdatedAt = (string)r["updated_at"],
    };

    private static void Require(int changed, string code)
    {
        // The message is chosen by code, and any code other than the two named ones gets the
        // conversation text.
        if (changed == 0)
            throw new StudioException(code, code == "strategy.notFound" ? "Không tìm thấy chiến lược." : code == "ai.messageNotFound" ? "Không tìm thấy tin nhắn." : "Không tìm thấy hội thoại.");
    }

    private SqliteConnection Open()
    {
        // Each caller disposes the connection it receives.
        var db = new SqliteConnection(_connectionString);
        db.Open();
        return db;
    }

    /// <summary>
    /// Returns the row count from ExecuteNonQuery, which Require and SaveMessage use to tell
    /// whether a row matched.
    /// </summary>
    private int Execute(string sql, params (string Name, object? Value)[] args)
    {
        using var db = Open();
        return Execute(db, sql, args);
    }

    private static int Execute(SqliteConnection db, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(db, sql, args);
        return cmd.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] args)
    {
        using var db = Open();
        using var cmd = Command(db, sql, args);
        using var r = cmd.ExecuteReader();
        // All rows are read into the list before the connection and reader are disposed, so
        // callers never hold an open reader.
        var list = new List<T>();
        while (r.Read()) list.Add(read(r));
        return list;
    }

    private static SqliteCommand Command(SqliteConnection db, string sql, (string Name, object? Value)[] args)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
}
