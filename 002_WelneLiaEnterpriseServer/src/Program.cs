/*
 * Builds the server host from the command-line arguments, then runs it.
 */
using WelneLia.Enterprise.Server;

var app = EnterpriseHost.Build(args);
app.Run();
