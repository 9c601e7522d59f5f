namespace PrisalinServer;

public static class ServerHost
{
    public static WebApplication Build(string url)
    {
        var uri = new Uri(url);
        if (!System.Net.IPAddress.TryParse(uri.Host, out var ip) || !System.Net.IPAddress.IsLoopback(ip))
            throw new ArgumentException("the stand-in listens on 127.0.0.1 only", nameof(url));

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ApplicationName = typeof(ServerHost).Assembly.GetName().Name });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.IncludeFields = true;
            o.SerializerOptions.Encoder = ServerState.Json.Encoder;
        });
        var state = new ServerState();
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            state.BaseUrl = app.Urls.First().TrimEnd('/') + "/");
        app.UseWebSockets();

        AccountEndpoints.Map(app, state);
        UserEndpoints.Map(app, state);
        FriendEndpoints.Map(app, state);
        GroupEndpoints.Map(app, state);
        MessageEndpoints.Map(app, state);
        CallEndpoints.Map(app, state);
        SocketEndpoints.Map(app, state);
        MomentEndpoints.Map(app, state);
        WalletEndpoints.Map(app, state);
        AiEndpoints.Map(app, state);
        MiscEndpoints.Map(app, state);
        return app;
    }
}
