// Stand-in for the product's backend server (a Laravel API that cannot be had here): a small
// in-memory ASP.NET Core minimal API answering every endpoint the desktop client calls, in the
// shapes the client parses. Billing always answers unpaid; only a test's own in-process call on
// BackendStore.SetPaid makes an account paid. The AI answer, the transcript, the design generator
// and the social sign-in provider are plain stand-ins computed from the request.
//
// Start: dotnet run --project stubs/Backend -- --urls "http://127.0.0.1:5080;https://127.0.0.1:5443"
// (the HTTPS address serves the social sign-in authorize page, which the desktop opens only over HTTPS)
// In-process: await using var backend = await BackendStandIn.StartAsync();
using RallaLio.Backend;

var app = BackendStandIn.Build(args, new BackendStore());
await app.RunAsync();
