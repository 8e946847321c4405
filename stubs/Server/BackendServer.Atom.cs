// Stand-in for the product's backend: the Atom port, with the SSO sign-in (the address of its page,
// the page itself, and the code it hands back) and the app's error logs.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Pelrevio.Server;

public sealed partial class BackendServer
{
    private void MapAtom(WebApplication app)
    {
        app.MapGet("/api/sso/login-url", (HttpRequest request) =>
        {
            var atom = $"{request.Scheme}://{request.Host}";
            var redirect = Uri.EscapeDataString($"{atom}/sso/callback");
            return Json(new { success = true, ssoUrl = $"{atom}/sso/login?client_id=pelrevio-mobile&redirect_uri={redirect}" });
        });
        app.MapGet("/sso/login", (string redirect_uri, string login_hint) => SsoPage(redirect_uri, login_hint, null));
        app.MapPost("/sso/login", SsoSignIn);

        app.MapPost("/api/logs", async (HttpRequest request) =>
        {
            var form = await ReadFormAsync(request);
            Data.Logs.Add(new LogRecord
            {
                Type = form["type"],
                RequestId = form["ppRequestID"],
                Payload = form["payload"],
                Received = DateTime.UtcNow
            });
            return Json(new { success = true });
        });
    }

    /// <summary>
    /// Form username, password (the user's SSO password) and redirect_uri. Success sends the
    /// browser to redirect_uri with a one-time code; a wrong password shows the page again.
    /// </summary>
    private async Task<IResult> SsoSignIn(HttpRequest request)
    {
        var form = await ReadFormAsync(request);
        var redirectUri = form["redirect_uri"].ToString();
        var user = Data.FindUser(form["username"]);
        if (string.IsNullOrEmpty(redirectUri))
        {
            return Error(400, ErrorCodes.BadRequest, "redirect_uri is required");
        }

        if (user == null || string.IsNullOrEmpty(user.SsoPassword) || user.SsoPassword != form["password"])
        {
            return SsoPage(redirectUri, form["username"], "Incorrect user name or password.");
        }

        var code = Issue(_ssoCodes, user, ChallengeLifetime);
        var separator = redirectUri.Contains('?') ? "&" : "?";
        return Results.Redirect($"{redirectUri}{separator}code={code}");
    }

    private static IResult SsoPage(string redirectUri, string username, string error)
    {
        var e = (string value) => WebUtility.HtmlEncode(value ?? "");
        var message = error == null ? "" : $"<p class=\"error\">{e(error)}</p>";
        return Results.Content($"""
            <!DOCTYPE html>
            <html>
            <head><title>Single sign-on</title></head>
            <body>
            <h1>Sign in</h1>
            {message}
            <form method="post" action="/sso/login">
            <input type="hidden" name="redirect_uri" value="{e(redirectUri)}">
            <label>User name <input type="text" name="username" value="{e(username)}"></label>
            <label>Password <input type="password" name="password"></label>
            <button type="submit">Sign in</button>
            </form>
            </body>
            </html>
            """, "text/html");
    }
}
