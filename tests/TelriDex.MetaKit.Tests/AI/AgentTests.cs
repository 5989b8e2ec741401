/*
 * Runs a whole chat turn through StudioAgent. StudioHost wires the app's real services and
 * forwards every stream event into a channel. Until then drains that channel up to a given event
 * type. The model is either the stub server's endpoint or a scripted ILlmClient. ToolCallingModel
 * turns a user message of the form "tool {json}" into one tool call, then answers with the tool's
 * output, so each agent tool can be driven by plain text. FlakyModel puts one retryable failure in
 * front of another model.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.AI.Agent;
using TelriDex.MetaKit.AI.Knowledge;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Data.Explorer;
using TelriDex.MetaKit.Tests.AmiBroker;
using TelriDex.MetaKit.Tests.Data;
using TelriDex.Stubs.Server;

namespace TelriDex.MetaKit.Tests.AI;

/// <summary>The studio joined as the app joins it, with the stub server's model endpoint (or a scripted model).</summary>
sealed class StudioHost
{
    public AmiHost Ami { get; } = new();
    public AuthService Auth { get; }
    public StudioDatabase Db { get; }
    public StudioAgent Agent { get; }
    /// <summary>
    /// Unbounded, so the Stream handler's TryWrite always succeeds and never blocks the agent.
    /// Events not consumed by one Until stay queued for the next.
    /// </summary>
    public Channel<AiStreamEventModel> Events { get; } = Channel.CreateUnbounded<AiStreamEventModel>();

    /// <summary>
    /// The llm factory receives Auth so a scripted client can be built after the session exists.
    /// Without a factory, the client talks to the stub server's model endpoint. A level below 2
    /// makes Send fail with ai.forbidden.
    /// </summary>
    public StudioHost(StubServerFixture server, string token, Func<AuthService, ILlmClient>? llm = null, int level = 2)
    {
        Auth = new AuthService(Ami.Paths, server.Endpoints, new RegistryStore { Values = new() }, NullLogger<AuthService>.Instance);
        // The membership is set straight on the session, ending 30 days from now, so no sign-in
        // call is needed for the token given.
        Auth.SetSessionForTests(Accounts.DemoAccount, token, new UserMembership { Level = level, EndDate = DateTime.Now.AddDays(30) });
        Db = new StudioDatabase(Ami.Paths);
        var tools = new AgentTools(Db, new AflLinter(new AflCatalog()), new AflCatalog(), new KnowledgeBase(), new DataExplorer(Ami.Catalog, Ami.Ami),
            Ami.Catalog, Ami.Settings, Ami.NewRunService(), new AmiActions(Ami.Runner, Ami.Locator));
        // The factory is invoked once per host, and its result replaces the default Responses
        // client entirely.
        Agent = new StudioAgent(Db, llm?.Invoke(Auth) ?? new ResponsesLlmClient(server.Endpoints, Auth, NullLogger<ResponsesLlmClient>.Instance),
            tools, Auth, Ami.Settings, NullLogger<StudioAgent>.Instance);
        // Each stream event is pushed into Events in the order the agent raises it.
        Agent.Stream += e => Events.Writer.TryWrite(e);
    }

    /// <summary>Events up to and including the first of the given type.</summary>
    public async Task<List<AiStreamEventModel>> Until(string type)
    {
        // Collects every event read, including earlier ones of other types, so callers can assert
        // on the whole turn.
        var seen = new List<AiStreamEventModel>();
        // The 20-second limit bounds the total wait. If the type never arrives, ReadAsync throws
        // when the token fires instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var e = await Events.Reader.ReadAsync(timeout.Token);
            seen.Add(e);
            if (e.Type == type) return seen;
        }
    }
}

/// <summary>Fails with a retryable error the first time, then calls the model behind it.</summary>
sealed class FlakyModel(ILlmClient inner) : ILlmClient
{
    /// <summary>
    /// Counts every CompleteAsync call, including the one that throws.
    /// </summary>
    public int Calls;

    /// <summary>
    /// The first call throws an LlmException marked retryable with a 10 ms retry delay. Every later
    /// call is passed to the inner model unchanged.
    /// </summary>
    public Task<LlmResult> CompleteAsync(LlmRequest request, ILlmStreamSink sink, CancellationToken ct) =>
        ++Calls == 1 ? throw new LlmException("server", "503", retryable: true, retryAfter: TimeSpan.FromMilliseconds(10)) : inner.CompleteAsync(request, sink, ct);
}

/// <summary>A model that calls the tool named by the user message ("tool {json}"), then answers with the tool's output.</summary>
sealed class ToolCallingModel : ILlmClient
{
    public Task<LlmResult> CompleteAsync(LlmRequest request, ILlmStreamSink sink, CancellationToken ct)
    {
        var result = new LlmResult();
        // Decides on the newest input item only. A user message means "call a tool", and anything
        // else is taken to be the tool's output coming back.
        var last = request.Input[^1];
        if (last.Kind == LlmItemKind.User)
        {
            // The call id is "call_" plus the first 8 hex digits of a new GUID. The text is split
            // at its first space: "afl_docs {\"query\":\"MA\"}" gives tool afl_docs and args
            // {"query":"MA"}.
            string id = "call_" + Guid.NewGuid().ToString("N")[..8], tool = last.Text!.Split(' ', 2)[0], args = last.Text.Split(' ', 2)[1];
            // Reports the call to the sink and also returns it in both ToolCalls and Output, so
            // the agent can run it and replay it on the next request.
            sink.OnToolCallStarted(id, tool);
            result.ToolCalls.Add(new LlmToolCall(id, tool, args));
            result.Output.Add(LlmItem.FunctionCall(id, tool, args));
        }
        else
        {
            // Answers with a fixed prefix plus the tool output, so a test can read the tool's
            // result back out of the text deltas.
            sink.OnTextDelta("Kết quả: " + last.Output);
            result.Output.Add(LlmItem.Assistant("Kết quả: " + last.Output));
        }
        // A fixed usage for every call, as there is no server to count tokens.
        result.Usage = new LlmUsage { Input = 100, Output = 10, Total = 110 };
        return Task.FromResult(result);
    }
}

public class AgentTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// A user message that ToolCallingModel turns into a push_to_amibroker call writing the editor
    /// code as formula "Loc MA".
    /// </summary>
    const string Push = """push_to_amibroker {"action":"formula","name":"Loc MA"}""";
    const string Code = "varMa = MA(Close, 20);\nFilter = Close > varMa;\nAddColumn(Close, \"Gia\", 1.2);\nAddColumn(varMa, \"MA20\", 1.2);";

    [Fact]
    public async Task A_turn_streams_applies_and_lints_edit_code_answers_and_is_saved_with_its_usage()
    {
        var host = new StudioHost(server, await server.SignInAsync());
        var conversation = host.Db.CreateConversation(null, null, "Filter = 1;", null);
        var quota = new UsageService(server.Endpoints, host.Auth);
        var before = await quota.GetAsync(CancellationToken.None);     // the account is shared with the other tests

        var sent = host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = "Ghi code này giúp mình:\n```afl\n" + Code + "\n```" });
        var events = await host.Until("turn.completed");
        // Every event of the turn carries the turn and message ids that Send returned.
        Assert.All(events, e => Assert.Equal((sent.TurnId, sent.MessageId), (e.TurnId, e.MessageId)));
        Assert.Equal("edit_code", events.Single(e => e.Type == "tool.started").Name);
        // The tool.arguments deltas, joined, form the JSON arguments of edit_code, and its "code"
        // field is exactly Code.
        Assert.Equal(Code, (string?)JsonNode.Parse(string.Concat(events.Where(e => e.Type == "tool.arguments").Select(e => e.Delta)))!["code"]);
        var applied = events.Single(e => e.Type == "code.applied");
        // The previous code is the conversation's starting editor text, and the kind is the
        // purpose classified from the new code.
        Assert.Equal((Code, "Filter = 1;", "filter"), (applied.Code, applied.PreviousCode, applied.Kind));
        Assert.Equal("done", events.Single(e => e.Type == "tool.completed").Status);
        string answer = string.Concat(events.Where(e => e.Type == "text.delta").Select(e => e.Delta));
        Assert.Contains("edit_code", answer);                           // answered from the tool's output
        Assert.Contains("Đã ghi code vào editor", answer);
        var usage = events[^1].Usage!;
        // Reasoning tokens must also be reported, not only input and output.
        Assert.True(usage.Input > 0 && usage.Output > 0 && usage.Reasoning > 0);
        Assert.False(host.Agent.IsBusy(conversation.Id));

        var saved = host.Db.GetConversation(conversation.Id, true)!;
        Assert.Equal((Code, "filter"), (saved.EditorCode, saved.Purpose));
        // Index 0 is the user message; index 1 is the assistant reply saved under the message id
        // from Send.
        var reply = saved.Messages![1];
        Assert.Equal((sent.MessageId, usage.Total), (reply.Id, reply.Usage!.Total));
        var tool = reply.Parts.Single(p => p.Type == "tool");
        // The tool part's output holds one first line, then the linter's agent report for the same
        // code and purpose.
        Assert.Equal(new AflLinter(new AflCatalog()).Lint(Code, "filter").ToAgentReport(), tool.Output!.Split('\n', 2)[1]);
        Assert.Equal(answer, reply.Parts.Last(p => p.Type == "text").Text);

        // The next turn replays the conversation; a message without code gets a text answer only.
        host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = "Giải thích MA20" });
        events = await host.Until("turn.completed");
        Assert.DoesNotContain(events, e => e.Type == "tool.started");
        Assert.Contains("Giải thích MA20", string.Concat(events.Where(e => e.Type == "text.delta").Select(e => e.Delta)));

        var after = await quota.GetAsync(CancellationToken.None);
        // Three requests in all: the first turn's two model calls (the edit_code call, then the
        // answer) and the second turn's one. Tokens add up the two turns' totals.
        Assert.Equal((usage.Total + events[^1].Usage!.Total, 3), (after.TokensUsed - before.TokensUsed, after.Requests - before.Requests));
    }

    [Fact]
    public async Task Push_to_amibroker_waits_for_approval_and_a_turn_can_be_stopped()
    {
        // The token is never sent, because the scripted model replaces the server client.
        var host = new StudioHost(server, "unused", _ => new ToolCallingModel());
        var conversation = host.Db.CreateConversation(null, null, Code, null);
        string formula = Path.Combine(host.Ami.AmiDir, "Formulas", FormulaStore.FolderName, "Loc MA.afl");

        // Approved: the formula is written.
        host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = Push });
        var ask = (await host.Until("tool.approval"))[^1];
        Assert.True(host.Agent.IsBusy(conversation.Id));
        // While a turn waits for approval, a second Send on the same conversation is refused at
        // once rather than queued.
        Assert.Equal("ai.busy", Assert.Throws<StudioException>(() => host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = "x" })).Code);
        Assert.False(File.Exists(formula));
        // The arguments are the call id, whether it is approved, and whether to always approve
        // this tool from now on.
        host.Agent.ApproveTool(ask.CallId!, true, false);
        Assert.Equal("done", (await host.Until("turn.completed")).Single(e => e.Type == "tool.completed").Status);
        // Line endings are normalised and the text trimmed, because the file is written with its
        // own line endings.
        Assert.Equal(Code, File.ReadAllText(formula).ReplaceLineEndings("\n").Trim());

        // Denied: nothing runs and the model hears it.
        File.Delete(formula);
        host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = Push });
        host.Agent.ApproveTool((await host.Until("tool.approval"))[^1].CallId!, false, false);
        var denied = await host.Until("turn.completed");
        Assert.Equal("denied", denied.Single(e => e.Type == "tool.completed").Status);
        Assert.Contains("không cho phép", string.Concat(denied.Where(e => e.Type == "text.delta").Select(e => e.Delta)));
        Assert.False(File.Exists(formula));

        // Stopped while waiting: the turn ends, its message keeps the error, the approval is gone.
        var sent = host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = Push });
        ask = (await host.Until("tool.approval"))[^1];
        // Stop takes the turn id, not the conversation id.
        host.Agent.Stop(sent.TurnId);
        await host.Until("turn.cancelled");
        Assert.False(host.Agent.IsBusy(conversation.Id));
        Assert.Equal("cancelled", host.Db.Messages(conversation.Id).Single(m => m.Id == sent.MessageId).Error);
        // After a cancel the pending approval is removed, so approving its call id fails.
        Assert.Equal("ai.approvalNotFound", Assert.Throws<StudioException>(() => host.Agent.ApproveTool(ask.CallId!, true, false)).Code);

        // Always: later calls of the tool run without asking.
        host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = Push });
        // The last argument true makes later push_to_amibroker calls skip the approval step.
        host.Agent.ApproveTool((await host.Until("tool.approval"))[^1].CallId!, true, true);
        await host.Until("turn.completed");
        host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = Push });
        Assert.DoesNotContain(await host.Until("turn.completed"), e => e.Type == "tool.approval");
    }

    [Fact]
    public async Task Membership_token_retries_and_output_limits()
    {
        // Level 1 is refused synchronously by Send, before any turn or event starts.
        var free = new StudioHost(server, await server.SignInAsync(), level: 1);
        var conversation = free.Db.CreateConversation(null, null, "", null);
        Assert.Equal("ai.forbidden", Assert.Throws<StudioException>(() => free.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = "Chào" })).Code);

        var host = new StudioHost(server, "expired.token.value");
        host.Agent.Send(new SendParamsModel { ConversationId = host.Db.CreateConversation(null, null, "", null).Id, Text = "Chào" });
        // The stub server rejects this token, and the failure arrives as a turn.error event, not
        // an exception from Send.
        Assert.Equal("ai.unauthorized", (await host.Until("turn.error"))[^1].Kind);

        FlakyModel? flaky = null;
        var retried = new StudioHost(server, "unused", _ => flaky = new FlakyModel(new ToolCallingModel()));
        retried.Agent.Send(new SendParamsModel { ConversationId = retried.Db.CreateConversation(null, null, Code, null).Id, Text = """afl_docs {"query":"MA"}""" });
        Assert.Equal("done", (await retried.Until("turn.completed")).Single(e => e.Type == "tool.completed").Status);
        Assert.Equal(3, flaky!.Calls);                                   // the failed call, the tool call, the answer

        // Calling the client directly with the level-1 session is not refused; the ai.forbidden
        // check above came from the agent.
        var client = new ResponsesLlmClient(server.Endpoints, free.Auth, NullLogger<ResponsesLlmClient>.Instance);
        var cut = await client.CompleteAsync(new LlmRequest { Model = "m", Instructions = "", Input = [LlmItem.User("Một câu hỏi khá dài về bộ lọc cổ phiếu")], MaxOutputTokens = 5 },
            NullStreamSink.Instance, CancellationToken.None);
        // With a cap of 5 output tokens, the response is cut: visible output (output minus
        // reasoning) is exactly 5.
        Assert.Equal(("incomplete", "max_output_tokens", 5), (cut.Status, cut.IncompleteReason, cut.Usage.Output - cut.Usage.Reasoning));
    }

    [Fact]
    public async Task Tools_answer_from_the_catalog_the_library_local_data_strategies_and_runs()
    {
        var host = new StudioHost(server, "unused", _ => new ToolCallingModel());
        host.Ami.Ami.Write(host.Ami.DataDir, new SymbolItem { Symbol = "FPT", Type = "stock" }, DataKind.EOD,
            Enumerable.Range(1, 40).Select(i => new Quote { Symbol = "FPT", Date = 20240100 + i % 28 + 1 + i / 28 * 100, Open = 90, High = 92, Low = 89, Close = 90 + i / 4f, Volume = 1000 * i }).ToList());
        var conversation = host.Db.CreateConversation(null, null, Code, null);
        // Sends one message, waits for the turn, and returns the single tool part of the reply
        // stored for that turn's message id.
        async Task<MessagePartModel> Call(string text)
        {
            host.Agent.Send(new SendParamsModel { ConversationId = conversation.Id, Text = text });
            var events = await host.Until("turn.completed");
            return host.Db.Messages(conversation.Id).Single(m => m.Id == events[^1].MessageId).Parts.Single(p => p.Type == "tool");
        }

        // The text comes from the symbol entry AmiHost seeds into the catalog.
        Assert.Contains("FPT (stock, HSX) — FPT Corp", (await Call("""search_symbols {"query":"fpt"}""")).Output);
        var docs = (await Call("""afl_docs {"query":"MA, Cross"}""")).Output!;
        Assert.Contains("MA(", docs);
        Assert.Contains("Cross(", docs);
        Assert.Contains("_SECTION_BEGIN(\"SuperTrend\")", (await Call("""indicator_library {"name":"SuperTrend"}""")).Output);
        var bars = (await Call("""market_data {"symbol":"fpt","bars":5}""")).Output!.Split('\n');
        // Asking for 5 bars yields seven lines, the newest bar being the last.
        Assert.Equal(7, bars.Length);
        Assert.Equal("20240213,90,92,89,100,40000", bars[^1]);

        await Call("""save_strategy {"name":"Loc MA","tags":["ma"]}""");
        var saved = await Call("""save_strategy {"name":"Loc MA","note":"lan 2"}""");
        Assert.Equal("done", saved.Status);
        string strategyId = host.Db.GetConversation(conversation.Id, false)!.StrategyId!;
        // Saving twice under one name gives one strategy, linked to the conversation, with
        // versions listed newest first.
        Assert.Equal([2, 1], host.Db.GetStrategy(strategyId)!.Versions.Select(v => v.Number));

        var run = await Call("""run_exploration {"universe":{"kind":"symbols","symbols":["FPT"]}}""");   // no AmiBroker here: the run fails and says why
        Assert.Equal("error", run.Status);
        // The run service lists runs for this strategy and conversation (up to 5). It sees the run
        // even though it is a new instance, because runs are kept under the host's paths.
        var listed = Assert.Single(host.Ami.NewRunService().List(strategyId, conversation.Id, 5));
        Assert.Equal((listed.Id, "explore", "failed"), (run.RunId, listed.Mode, listed.Status));
        Assert.StartsWith("Trạng thái: failed.", run.Output);
    }
}
