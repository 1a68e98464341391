/*
 * Runs DorteRenAccountClient end to end against the in-process account service. StandIn starts the
 * service once for the whole class, publishes its address through DORTEREN_ACCOUNT_URL and puts
 * the stubs folder first on PATH. SignInAsync plays the redirect target: it listens on a free
 * loopback callback, starts the flow, and completes it with the code and state that arrive there.
 * Tests then build fresh clients to show that sign-in and order state outlive one instance, and
 * use the service's hooks to expire tokens or mark an order paid.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DorteRen.Stubs;
using Microsoft.AspNetCore.Builder;

namespace DorteRen.Tests;

/// <summary>
/// Starts the account service stand-in on a free port, points the client at it and puts the
/// browser stand-in on PATH.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    public readonly AccountService Service = new();
    WebApplication? app;

    public async Task InitializeAsync()
    {
        // Port 0 lets the server pick a free port; once StartAsync returns, app.Urls holds the
        // address actually bound.
        app = Service.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("DORTEREN_ACCOUNT_URL", app.Urls.First() + "/");
        // Four levels up from the build output directory lands above tests, where stubs sits; the
        // parts are joined with ':', the Unix PATH separator.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public Task DisposeAsync() => app!.DisposeAsync().AsTask();
}

public sealed class AccountClientTests(StandIn standIn) : IClassFixture<StandIn>
{
    static string FreeCallback()
    {
        // Binding to port 0 makes the OS choose a free port, which is read back and then released
        // so HttpListener can claim it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/callback/";
    }

    static async Task<DorteRenAccountClient> SignInAsync()
    {
        var callback = FreeCallback();
        using var listener = new HttpListener();
        // HttpListener requires a prefix that ends in '/', which FreeCallback's URL always does.
        listener.Prefixes.Add(callback);
        listener.Start();
        var client = new DorteRenAccountClient();
        await client.BeginAsync(callback);
        // The 30 second limit turns a redirect that never arrives into a TimeoutException instead
        // of a hung test.
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var query = context.Request.QueryString;
        context.Response.Close();
        // These are the state and code the service put on the redirect in its auth/desktop route.
        await client.CompleteAsync(query["state"]!, query["code"]!);
        return client;
    }

    static async Task<JsonElement> StatusAsync(DorteRenAccountClient client) => JsonSerializer.SerializeToElement(await client.StatusAsync());

    static async Task<string?> PaymentAsync(DorteRenAccountClient client) => JsonSerializer.SerializeToElement(await client.CheckPaymentAsync()).GetProperty("status").GetString();

    [Fact]
    public async Task SignInIsKeptProtectedAcrossRestart()
    {
        await SignInAsync();
        // A new client has no in-memory session, so reporting signed in proves the session was
        // read back from storage.
        var status = await StatusAsync(new DorteRenAccountClient());
        Assert.True(status.GetProperty("signedIn").GetBoolean());
        Assert.False(status.GetProperty("premium").GetBoolean());
        // The stored file must not contain the literal "access" key, which would appear if tokens
        // were written as plain JSON.
        Assert.DoesNotContain("\"access\"", File.ReadAllText(Path.Combine(AppPaths.DataDirectory, "membership.protected")));

        var client = new DorteRenAccountClient();
        await client.BeginAsync(FreeCallback());
        // A state that differs from the one BeginAsync issued has to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CompleteAsync("wrong", "code"));
    }

    [Fact]
    public async Task StatusRefreshesExpiredAccessToken()
    {
        var client = await SignInAsync();
        // This expires every grant the service holds, so status only succeeds if the client
        // refreshes its tokens.
        standIn.Service.ExpireAccessTokens();
        Assert.True((await StatusAsync(client)).GetProperty("signedIn").GetBoolean());
    }

    [Fact]
    public async Task BuyAndCheckPayment()
    {
        var client = new DorteRenAccountClient();
        // Signing out first makes the buy attempt run signed out, whatever session earlier tests
        // left in storage.
        await client.LogoutAsync();
        var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => client.BuyAsync("annual"));
        Assert.Equal("Sign in to DorteRen first, then click Buy again.", signedOut.Message);
        Assert.Equal("none", await PaymentAsync(client));

        client = await SignInAsync();
        // The service accepts only annual or lifetime, so monthly has to come back as
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.BuyAsync("monthly"));
        await client.BuyAsync("annual");
        var restarted = new DorteRenAccountClient();
        // A separate client sees the pending order, so the order id is persisted.
        Assert.Equal("pending", await PaymentAsync(restarted));
        standIn.Service.MarkLastOrderPaid();
        Assert.Equal("completed", await PaymentAsync(restarted));
        // After one completed check the order is no longer reported.
        Assert.Equal("none", await PaymentAsync(restarted));
    }

    [Fact]
    public async Task LogoutSignsOut()
    {
        var client = await SignInAsync();
        await client.LogoutAsync();
        Assert.False((await StatusAsync(client)).GetProperty("signedIn").GetBoolean());
        // A new client is signed out too, so logout also removed the stored session.
        Assert.False((await StatusAsync(new DorteRenAccountClient())).GetProperty("signedIn").GetBoolean());
    }
}
