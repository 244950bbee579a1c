// Stand-in session server: see SessionServer.cs.
await HipaaTranslator.Server.SessionServer.Build(args).RunAsync();
