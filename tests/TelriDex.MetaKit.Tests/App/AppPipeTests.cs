using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.App.Views;
using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.Tests.App;

/// <summary>Second instance / AmiBroker plugin → first instance over the per-user pipe.</summary>
public sealed class AppPipeTests
{
    private static string NewSid() => "S-1-5-21-test-" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task SecondInstanceHandsItsCommandToTheFirst()
    {
        var sid = NewSid();
        using var first = new SingleInstance(sid);
        using var second = new SingleInstance(sid);
        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);

        var received = new TaskCompletionSource<AppPipeMessage>();
        first.MessageReceived += m => received.TrySetResult(m);
        first.Listen();

        Assert.True(SingleInstance.Send(sid, new AppPipeMessage { Command = AppPipe.AskAboutSymbol, Symbol = "FPT", Source = "cli" }, 5000));
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(("askAboutSymbol", "FPT", "cli"), (message.Command, message.Symbol, message.Source));
        Assert.Equal(new NavigateRequest(ViewRoutes.Studio, "FPT", AppPipe.AskAboutSymbol), ViewRoutes.FromPipe(message));
    }

    [Fact]
    public void NoRunningInstanceMeansSendFails() =>
        Assert.False(SingleInstance.Send(NewSid(), new AppPipeMessage(), 200));

    [Fact]
    public void ReadsThePluginsLineAndRejectsBrokenOnes()
    {
        // AppLauncher (Newtonsoft, PascalCase, nulls left out)
        var message = SingleInstance.Parse("{\"Command\":\"openSymbolChart\",\"Symbol\":\"VNM\",\"Path\":\"C:\\\\Ami\\\\DB\",\"Source\":\"amibroker-plugin\"}");
        Assert.Equal(new NavigateRequest(ViewRoutes.Data, "VNM", AppPipe.OpenSymbolChart), ViewRoutes.FromPipe(message!));
        Assert.Equal(@"C:\Ami\DB", message!.Path);

        Assert.Null(ViewRoutes.FromPipe(SingleInstance.Parse("{\"Command\":\"activate\"}")!));
        Assert.Null(SingleInstance.Parse("{\"Command\":\"\"}"));
        Assert.Null(SingleInstance.Parse("not json"));
        Assert.Null(SingleInstance.Parse(""));
    }
}
