// Stand-in for QuickInstaller's web service: see QIWebServiceHost.
// dotnet run --project stubs/QIWebService [-- --urls=http://127.0.0.1:5080 --DataDirectory=<folder>]
await QIWebService.QIWebServiceHost.Create(args).RunAsync();
