// Stand-in backend for the Prisalin client, for local runs and tests: an in-memory ASP.NET Core
// server on 127.0.0.1 that answers the REST, upload and WebSocket calls the client makes.
using PrisalinServer;

var url = Environment.GetEnvironmentVariable("PRISALIN_SERVER_URL") ?? "http://127.0.0.1:5080/";
var app = ServerHost.Build(url);
await app.StartAsync();
Console.WriteLine($"Prisalin stand-in server listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
