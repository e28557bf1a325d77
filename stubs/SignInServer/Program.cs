// Stand-in for PaceMate's sign-in server, for runs on this machine. It listens on
// http://127.0.0.1:<port>/ (default 5080) and answers every request with
// 403 {"error":"access_denied"}, the refusal PaceMateApi reads. It hands out no session, token
// or offline pass, so nothing gets past the sign-in with it.
// Start: dotnet run --project stubs/SignInServer [-- <port>]

int port = args.Length > 0 && int.TryParse(args[0], out int wert) ? wert : 5080;

var app = WebApplication.Create();
app.Run(async ctx =>
{
    app.Logger.LogInformation("{Method} {Path} -> 403 access_denied", ctx.Request.Method, ctx.Request.Path);
    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
    await ctx.Response.WriteAsJsonAsync(new { error = "access_denied" });
});
app.Run($"http://127.0.0.1:{port}");
