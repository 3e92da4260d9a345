using Firebase.Database;
using Microsoft.AspNetCore.Builder;

namespace Buzzer.Tests;

/// <summary>
/// Starts the database stand-in on a free port of 127.0.0.1 and points the app at it.
/// </summary>
public class Database : IAsyncLifetime
{
    private WebApplication server;

    public string Url { get; private set; }
    public FirebaseClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        server = RealtimeDatabase.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        Url = server.Urls.First();
        Environment.SetEnvironmentVariable("BUZZER_DATABASE_URL", Url);
        Client = new FirebaseClient(Url);
    }

    public Task DisposeAsync()
    {
        return server.StopAsync();
    }
}
