// LustManager stand-in: a small local copy of the LustManager server's API for tests and tries.
// dotnet run --project stubs/LustManager -- --urls http://127.0.0.1:5080 [--seed path/to/seed.json]
var app = LustManager.LustManagerStandIn.Build(args);
app.Run();
