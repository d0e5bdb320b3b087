// Example host for the plug-in: run it with `dotnet run --project stubs/ExampleHost` (and the Swiss Post stand-in beside it).
await ExampleHost.ExampleHostApp.Build(args).RunAsync();
