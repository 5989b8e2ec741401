// Stand-in for the TelriDex servers (sign-in server, REST API, realtime hub): one ASP.NET Core process
// on 127.0.0.1 whose market data comes from the generator in Market.cs. Start:
//   dotnet stubs/TelriDexServer/bin/Debug/net10.0/TelriDexServer.dll --urls http://127.0.0.1:5080
// and point the program at it with METAKIT_SERVER=http://127.0.0.1:5080.
using TelriDex.Stubs.Server;

var app = StubServer.Build(args);
app.Run();

namespace TelriDex.Stubs.Server
{
    public static class StubServer
    {
        /// <summary>Builds the server; each area (Auth, MarketData, QuotesHub) maps its own endpoints.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var urls = builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey) ?? "http://127.0.0.1:5080";
            foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
                if (new Uri(url.Replace("*", "0.0.0.0")).Host != "127.0.0.1")
                    throw new ArgumentException($"The stub listens on 127.0.0.1 only, not {url}");
            builder.WebHost.UseUrls(urls);
            builder.Services.AddSingleton<Accounts>();
            builder.Services.AddSingleton<AiUsage>();
            builder.Services.AddSingleton(new Market(TimeSpan.FromSeconds(builder.Configuration.GetValue("PushSeconds", 2.0))));
            // The TelriDex API speaks PascalCase JSON (JsonDefaults.Pascal on the client side).
            builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null);
            builder.Services.AddHostedService<QuotePusher>();
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

            var app = builder.Build();
            Auth.Map(app);
            MarketData.Map(app);
            Ai.Map(app);
            Downloads.Map(app);
            app.MapHub<QuotesHub>("/hubs/quotes");
            return app;
        }
    }
}
