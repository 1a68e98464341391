// Stand-in for the DorteRen account, sign-in and billing service: an in-memory minimal API with only
// the routes that DorteRenAccountClient calls. Every visit to the sign-in page signs a user in; the
// licence always refuses (inactive, free, no entitlements); an order is paid only when a test calls
// MarkLastOrderPaid in-process.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace DorteRen.Stubs;

public sealed class AccountService
{
    sealed class Grant { public string Access = Token(), Refresh = Token(); public bool Expired; }
    record TokenRequest(string? Code, string? CodeVerifier, string? RedirectUri);
    record RefreshRequest(string? RefreshToken);
    record OrderRequest(string? Plan);

    readonly Dictionary<string, (string Challenge, string Redirect)> codes = [];
    readonly List<Grant> grants = [];
    readonly Dictionary<string, bool> orders = [];
    string? lastOrder;

    public static Task Main(string[] args) => new AccountService().Build(args).RunAsync();

    static string Token() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    public void ExpireAccessTokens() { lock (grants) grants.ForEach(g => g.Expired = true); }

    public void MarkLastOrderPaid() { lock (grants) orders[lastOrder!] = true; }

    public WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        Grant? Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return grants.Find(g => !g.Expired && header == "Bearer " + g.Access);
        }
        IResult Pair(Grant g) => Results.Ok(new { access_token = g.Access, refresh_token = g.Refresh });

        app.MapGet("auth/desktop", (string code_challenge, string state, string redirect_uri) =>
        {
            var code = Token();
            lock (grants) codes[code] = (code_challenge, redirect_uri);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
        });
        app.MapPost("api/v1/desktop/token", (TokenRequest r) =>
        {
            lock (grants)
            {
                if (r.Code == null || r.CodeVerifier == null || !codes.Remove(r.Code, out var c) || c.Redirect != r.RedirectUri
                    || WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(r.CodeVerifier))) != c.Challenge) return Results.BadRequest();
                var g = new Grant();
                grants.Add(g);
                return Pair(g);
            }
        });
        app.MapPost("api/v1/auth/refresh", (RefreshRequest r) =>
        {
            lock (grants)
            {
                var g = grants.Find(g => g.Refresh == r.RefreshToken);
                if (g == null) return Results.Unauthorized();
                (g.Access, g.Refresh, g.Expired) = (Token(), Token(), false);
                return Pair(g);
            }
        });
        app.MapGet("api/v1/desktop/status", (HttpRequest request) =>
        {
            lock (grants)
                return Bearer(request) == null ? Results.Unauthorized()
                    : Results.Ok(new { account = new { id = "local-user" }, license = new { status = "inactive", plan = "free" }, entitlements = Array.Empty<string>() });
        });
        app.MapPost("api/v1/desktop/logout", (HttpRequest request) =>
        {
            lock (grants)
                return Bearer(request) is { } g && grants.Remove(g) ? Results.Ok(new { }) : Results.Unauthorized();
        });
        app.MapPost("api/v1/payments/orders", (HttpRequest request, OrderRequest r) =>
        {
            lock (grants)
            {
                if (Bearer(request) == null) return Results.Unauthorized();
                if (r.Plan is not ("annual" or "lifetime")) return Results.BadRequest();
                lastOrder = Token();
                orders[lastOrder] = false;
                return Results.Ok(new { order_id = lastOrder, approve_url = "https://www.paypal.com/checkoutnow?token=" + lastOrder });
            }
        });
        app.MapPost("api/v1/payments/orders/{id}/capture", (HttpRequest request, string id) =>
        {
            lock (grants)
            {
                if (Bearer(request) == null) return Results.Unauthorized();
                return orders.TryGetValue(id, out var paid) ? Results.Ok(new { status = paid ? "completed" : "pending" }) : Results.NotFound();
            }
        });
        return app;
    }
}
