// Stand-in for the site's mobile API (see StandIn.cs). Start it with
//   dotnet run --project stubs/MobileApi -- --urls http://127.0.0.1:5080 [--data path/to/data.json]
MobileApiStandIn.StandIn.Build(args).Run();
