// Stand-in for the product's backend: two minimal APIs on 127.0.0.1, Base (the /api/v2 routes)
// and Atom (SSO and logs), over one in-memory copy of the seed data.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pelrevio.Server;

public sealed partial class BackendServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null };
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One request at a time across both ports, and test edits wait their turn too.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Token> _accessTokens = new();
    private readonly Dictionary<string, Token> _refreshTokens = new();
    private readonly Dictionary<string, Token> _mfaKeys = new();
    private readonly Dictionary<string, Token> _ssoCodes = new();
    private static readonly JsonSerializerOptions SessionJson = new() { IncludeFields = true };
    private string _sessionsFile;
    private readonly TimeSpan _tokenLifetime;
    private WebApplication _baseApp;
    private WebApplication _atomApp;

    private BackendServer(BackendData data, TimeSpan tokenLifetime)
    {
        Data = data;
        _tokenLifetime = tokenLifetime;
    }

    public BackendData Data { get; }
    public string BaseUrl { get; private set; }
    public string AtomUrl { get; private set; }

    public static string DefaultDataFile =>
        Path.Combine(Path.GetDirectoryName(typeof(BackendServer).Assembly.Location), "seed.json");

    /// <summary>
    /// Port 0 takes a free loopback port. Each start reads the data file afresh.
    /// </summary>
    public static async Task<BackendServer> StartAsync(int basePort = 0, int atomPort = 0, string dataFile = null,
        TimeSpan? tokenLifetime = null)
    {
        var server = new BackendServer(BackendData.Load(dataFile ?? DefaultDataFile), tokenLifetime ?? TimeSpan.FromHours(1));
        server.KeepSessions(basePort);
        server._baseApp = server.CreateApp(basePort, server.MapBase);
        server._atomApp = server.CreateApp(atomPort, server.MapAtom);
        await server._baseApp.StartAsync();
        await server._atomApp.StartAsync();
        server.BaseUrl = server._baseApp.Urls.First();
        server.AtomUrl = server._atomApp.Urls.First();
        return server;
    }

    /// <summary>
    /// Changes the data while no request is being answered.
    /// </summary>
    public void Edit(Action<BackendData> change)
    {
        _gate.Wait();
        try
        {
            change(Data);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task WaitForShutdownAsync()
    {
        return Task.WhenAll(_baseApp.WaitForShutdownAsync(), _atomApp.WaitForShutdownAsync());
    }

    public async Task StopAsync()
    {
        await _baseApp.StopAsync();
        await _atomApp.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await _baseApp.DisposeAsync();
        await _atomApp.DisposeAsync();
    }

    private WebApplication CreateApp(int port, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(BackendServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<ConsoleLifetimeOptions>(o => o.SuppressStatusMessages = true);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            await _gate.WaitAsync();
            try
            {
                await next();
            }
            finally
            {
                _gate.Release();
            }
        });
        map(app);
        return app;
    }

    #region Tokens

    /// <summary>
    /// A random string good for lifetime. Refreshing does not end the older access tokens, so
    /// requests already under way with one still pass.
    /// </summary>
    private string Issue(Dictionary<string, Token> tokens, User user, TimeSpan lifetime)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens[token] = new Token { UserId = user.Id, Expiry = DateTime.UtcNow + lifetime };
        SaveSessions();
        return token;
    }

    /// <summary>
    /// The access and refresh tokens are kept in a file per Base port, as a backend keeps its sessions in a store:
    /// a server started again on the same port (taken down and up) still knows the sessions issued before.
    /// </summary>
    private void KeepSessions(int basePort)
    {
        _sessionsFile = basePort == 0 ? null : Path.Combine(Path.GetTempPath(), $"pelrevio-server-{basePort}-sessions.json");
        if (_sessionsFile == null || !File.Exists(_sessionsFile))
        {
            return;
        }

        var sessions = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Token>>>(File.ReadAllText(_sessionsFile), SessionJson);
        foreach (var (token, found) in sessions["access"].Where(t => t.Value.Expiry > DateTime.UtcNow))
        {
            _accessTokens[token] = found;
        }

        foreach (var (token, found) in sessions["refresh"].Where(t => t.Value.Expiry > DateTime.UtcNow))
        {
            _refreshTokens[token] = found;
        }
    }

    private void SaveSessions()
    {
        if (_sessionsFile != null)
        {
            File.WriteAllText(_sessionsFile, JsonSerializer.Serialize(new { access = _accessTokens, refresh = _refreshTokens }, SessionJson));
        }
    }

    /// <summary>
    /// The user of a live token, or null when the token is unknown or has expired.
    /// </summary>
    private User Redeem(Dictionary<string, Token> tokens, string token)
    {
        return tokens.TryGetValue(token ?? "", out var found) && found.Expiry > DateTime.UtcNow
            ? Data.Users.First(u => u.Id == found.UserId)
            : null;
    }

    /// <summary>
    /// APIV2Authentication, with APISsoAuthentication's user fields.
    /// </summary>
    private object TokenResponse(User user)
    {
        var accessToken = Issue(_accessTokens, user, _tokenLifetime);
        return new
        {
            Success = true,
            Access_Token = accessToken,
            Refresh_Token = Issue(_refreshTokens, user, RefreshTokenLifetime),
            Expiry_Time = FormatTime(_accessTokens[accessToken].Expiry),
            User_Email = user.Username,
            User_Id = user.Id.ToString()
        };
    }

    /// <summary>
    /// Finds the signed-in user from x-access-token, or gives the 401 error to answer with.
    /// </summary>
    private (User user, IResult error) Authenticate(HttpContext context)
    {
        var token = context.Request.Headers["x-access-token"].ToString();
        if (!_accessTokens.TryGetValue(token, out var found))
        {
            return (null, Error(401, ErrorCodes.InvalidToken, "Invalid access token"));
        }

        if (found.Expiry <= DateTime.UtcNow)
        {
            return (null, Error(401, ErrorCodes.ExpiredToken, "Access token expired"));
        }

        return (Data.Users.First(u => u.Id == found.UserId), null);
    }

    /// <summary>
    /// UTC without a zone mark: the phone parses it as it is and compares it with its UTC clock.
    /// </summary>
    private static string FormatTime(DateTime utc)
    {
        return utc.ToString("s");
    }

    private class Token
    {
        public long UserId;
        public DateTime Expiry;
    }

    #endregion

    #region Replies

    private static IResult Json(object value, int status = 200)
    {
        return Results.Json(value, JsonOptions, statusCode: status);
    }

    /// <summary>
    /// Carries both error shapes of the models: APIV2BaseResponse (Success, Code, Message) and
    /// APIError (Errors with Code and Error_Text).
    /// </summary>
    private static IResult Error(int status, string code, string message)
    {
        return Json(new
        {
            Success = false,
            Code = code,
            Message = message,
            Errors = new[] { new { Code = int.Parse(code), Error_Text = message } }
        }, status);
    }

    private static async Task<IFormCollection> ReadFormAsync(HttpRequest request)
    {
        return request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    }

    private static long ReadLong(IFormCollection form, string name)
    {
        return long.TryParse(form[name].ToString(), out var value) ? value : 0;
    }

    private static class ErrorCodes
    {
        public const string BadRequest = "1000";
        public const string WrongCredentials = "1001";
        public const string WrongOrganizationKey = "1002";
        public const string WrongMfaCode = "1003";
        public const string ExpiredToken = "1004";
        public const string InvalidToken = "1005";
        public const string InvalidMfaKey = "1006";
        public const string InvalidSsoCode = "1007";
        public const string InvalidRefreshToken = "1008";
        public const string NotFound = "1009";
        public const string Forbidden = "1010";
    }

    #endregion
}
