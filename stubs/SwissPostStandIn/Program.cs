// Stand-in for the Swiss Post web APIs: run it with `dotnet run --project stubs/SwissPostStandIn`.
await SwissPostStandIn.SwissPostStandInServer.Build(args).RunAsync();
