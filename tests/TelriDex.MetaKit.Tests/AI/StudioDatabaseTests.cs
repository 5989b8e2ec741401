/*
 * Exercises StudioDatabase directly on a fresh temp folder per test. It covers conversations with
 * their messages, editor code, ratings and pin order, and strategies with numbered versions,
 * export and import, and what deletion takes along. A last check lints every library indicator and
 * validates the purpose of each suggestion from KnowledgeBase.
 */
using TelriDex.MetaKit.AI.Knowledge;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Tests.Core;

namespace TelriDex.MetaKit.Tests.AI;

public class StudioDatabaseTests
{
    const string Filter = "varRsi = RSI(14);\nFilter = varRsi < 30;\nAddColumn(Close, \"Gia\", 1.2);\nAddColumn(varRsi, \"RSI\", 1.2);";

    /// <summary>
    /// A new temp directory each call, so tests never share stored data.
    /// </summary>
    static StudioDatabase Db() => new(new AppPaths(CoreTestKit.TempDir()));

    /// <summary>
    /// Builds a one-part text message with a fresh id and a round-trip ISO 8601 timestamp.
    /// </summary>
    static ChatMessageModel Message(string role, string text) => new()
    {
        Id = Guid.NewGuid().ToString("N"), Role = role, CreatedAt = DateTime.Now.ToString("o"),
        Parts = [new MessagePartModel { Type = "text", Text = text }],
    };

    [Fact]
    public void Conversations_are_created_renamed_pinned_saved_rated_listed_and_deleted()
    {
        var db = Db();
        var first = db.CreateConversation(null, null, "", null);
        var second = db.CreateConversation("Bộ lọc RSI", null, Filter, "filter");
        // A conversation created without a title gets this default title.
        Assert.Equal("Hội thoại mới", first.Title);
        Assert.Equal(Filter, second.EditorCode);

        var question = Message("user", "Viết bộ lọc cổ phiếu vượt đỉnh 20 phiên với khối lượng lớn gấp rưỡi trung bình, sàn HOSE");
        var answer = Message("assistant", "Đã ghi code.");
        db.SaveMessage(first.Id, question);
        db.SaveMessage(first.Id, answer);
        answer.Usage = new TokenUsageModel { Input = 10, Output = 5, Total = 15 };
        db.SaveMessage(first.Id, answer);                 // the same id replaces
        // Rates the reply -1 with a note, and the rating is read back on the stored message.
        db.Rate(answer.Id, -1, "sai sàn");
        db.SaveEditor(first.Id, "Buy = 1;", "backtest");
        db.SaveEditor(first.Id, "Buy = 2;", null);        // null purpose keeps the stored one

        var got = db.GetConversation(first.Id, true)!;
        Assert.StartsWith("Viết bộ lọc cổ phiếu vượt đỉnh", got.Title);   // untitled: the first words of the question
        Assert.Equal(["user", "assistant"], got.Messages!.Select(m => m.Role));
        Assert.Equal((-1, 15), (got.Messages![1].Rating, got.Messages[1].Usage!.Total));
        Assert.Equal(("Buy = 2;", "backtest"), (got.EditorCode, got.Purpose));
        // Passing false leaves Messages null rather than empty.
        Assert.Null(db.GetConversation(first.Id, false)!.Messages);

        db.RenameConversation(second.Id, "Đổi tên");
        db.PinConversation(second.Id, true);
        var list = db.ListConversations();
        Assert.Equal([second.Id, first.Id], list.Select(c => c.Id));       // pinned first
        Assert.Equal("Đổi tên", list[0].Title);

        db.DeleteConversation(first.Id);
        Assert.Null(db.GetConversation(first.Id, true));
        Assert.Equal("ai.conversationNotFound", Assert.Throws<StudioException>(() => db.RenameConversation(first.Id, "x")).Code);
        Assert.Equal("ai.messageNotFound", Assert.Throws<StudioException>(() => db.Rate(answer.Id, 1, null)).Code);   // went with it
    }

    [Fact]
    public void Strategies_keep_numbered_versions_and_open_in_the_studio()
    {
        var db = Db();
        var s = db.SaveStrategy(new SaveStrategyParamsModel { Name = "RSI", Purpose = "", Code = Filter, Tags = ["rsi"] });
        Assert.Equal("filter", s.Purpose);                                // classified from the code
        var again = db.SaveStrategy(new SaveStrategyParamsModel { Id = s.Id, Name = "RSI", Purpose = "filter", Code = Filter + "\n// v2", Note = "v2" });
        Assert.Equal([2, 1], again.Versions.Select(v => v.Number));       // newest first: BridgeMethods opens Versions[0]
        Assert.Equal(["rsi"], again.Tags);                                // no tags given: kept

        // Opening a strategy creates a conversation holding its newest version's code.
        // LatestConversationOfStrategy then finds it.
        var conversation = db.CreateConversation(s.Name, s.Id, again.Versions[0].Code, s.Purpose);
        Assert.Equal(conversation.Id, db.LatestConversationOfStrategy(s.Id));

        // The callback maps a strategy id to its latest run id, or null when there is none.
        var listed = Assert.Single(db.ListStrategies(id => id == s.Id ? "run-7" : null));
        // The listing carries one version even though two are saved.
        Assert.Equal(("run-7", 1), (listed.LatestRun, listed.Versions.Count));

        db.RenameStrategy(s.Id, "RSI quá bán");
        var copy = db.ImportStrategy("RSI quá bán.metakit.json", db.ExportStrategy(s.Id));
        Assert.NotEqual(s.Id, copy.Id);
        Assert.Equal("RSI quá bán", copy.Name);
        // Notes come back newest first; the first save had no note.
        Assert.Equal(["v2", null], copy.Versions.Select(v => v.Note));
        Assert.Equal(again.Versions.Select(v => v.Code), copy.Versions.Select(v => v.Code));

        // An .afl import takes its name from the file name without extension, and its purpose from
        // classifying the code (Buy and Sell make it backtest).
        var afl = db.ImportStrategy("MA cross.afl", "Buy = Cross(MA(Close, 10), MA(Close, 30));\nSell = Cross(MA(Close, 30), MA(Close, 10));");
        Assert.Equal(("MA cross", "backtest"), (afl.Name, afl.Purpose));
        // A name that is not a string makes the file invalid.
        Assert.Equal("strategy.invalidFile", Assert.Throws<StudioException>(() => db.ImportStrategy("x.json", "{\"name\":1}")).Code);

        db.DeleteStrategy(s.Id);
        Assert.Null(db.GetStrategy(s.Id));
        // Deleting a strategy unlinks its conversation but keeps it.
        Assert.Null(db.GetConversation(conversation.Id, false)!.StrategyId);
        // The exported copy and the .afl import remain.
        Assert.Equal(2, db.ListStrategies(_ => null).Count);
    }

    [Fact]
    public void Library_indicators_lint_without_errors_and_suggestions_are_offered()
    {
        var knowledge = new KnowledgeBase();
        var linter = new AflLinter(new AflCatalog());
        // Each indicator entry maps a key to a pair whose second item is the AFL code. Each is
        // linted as an indicator, and any error fails with the key and report.
        foreach (var (key, (_, code)) in knowledge.Indicators)
        {
            var lint = linter.Lint(code, "indicator");
            Assert.False(lint.HasErrors, key + ": " + lint.ToAgentReport());
        }
        Assert.All(knowledge.Suggestions, s => Assert.True(PurposeClassifier.IsValid(s.Purpose) && s.Prompt.Length > 0));
    }
}
