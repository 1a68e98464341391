/*
 * Signs a desktop user in to an account web service and buys Premium through it. Sign-in opens a
 * browser with a PKCE challenge, and the returned code is exchanged for access and refresh tokens.
 * The tokens are stored encrypted on disk with an installation id and any pending payment order.
 * Every public async method holds a single-permit semaphore, so these methods run one at a time
 * over the shared fields. BeginAsync must be followed by CompleteAsync within ten minutes, and an
 * order opened by BuyAsync is captured later by CheckPaymentAsync.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorteRen;

public sealed class DorteRenAccountClient
{
    private readonly HttpClient http;
    /// <summary>
    /// Holds one permit and is not reentrant, so the private helpers below never wait on it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string file;
    /// <summary>
    /// An empty access or refresh means signed out; state, verifier and redirect are only set
    /// between BeginAsync and CompleteAsync.
    /// </summary>
    private string access, refresh, install, state, verifier, redirect;
    private DateTimeOffset pendingUntil;
    private JsonElement? snapshot;
    private string pendingOrder;
    public async Task BuyAsync(string plan)
    {
        await gate.WaitAsync();
        try
        {
            if (access == "") throw new InvalidOperationException("Sign in to DorteRen first, then click Buy again.");
            if (plan is not ("annual" or "lifetime")) throw new InvalidOperationException("Choose a Premium plan.");
            var order=await AuthorizedAsync("api/v1/payments/orders",new{plan});
            var url=new Uri(order.GetProperty("approve_url").GetString()!);
            // Only an https URL on paypal.com or a subdomain is opened; a host like evilpaypal.com
            // fails because the suffix check needs the leading dot.
            if(url.Scheme!="https"||(url.Host!="paypal.com"&&!url.Host.EndsWith(".paypal.com",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Invalid checkout address.");
            // The order id is saved before the browser opens, so it can still be captured after a
            // restart.
            pendingOrder=order.GetProperty("order_id").GetString()!;Save();
            Process.Start(new ProcessStartInfo(url.AbsoluteUri){UseShellExecute=true});
        }finally{gate.Release();}
    }
    public async Task<object> CheckPaymentAsync()
    {
        await gate.WaitAsync();
        try
        {
            // With no pending order, or when signed out, this returns status none without calling
            // the server.
            if(pendingOrder==""||access=="")return new{status="none"};
            var result=await AuthorizedAsync("api/v1/payments/orders/"+Uri.EscapeDataString(pendingOrder)+"/capture",new{});
            // The order stays pending on any other status, so a later call retries the capture.
            if(result.GetProperty("status").GetString()=="completed"){pendingOrder="";Save();}
            return result;
        }finally{gate.Release();}
    }
    public DorteRenAccountClient()
    {
        // Redirects are not followed; a 3xx reply is not a success code, so SendAsync throws on
        // it.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { BaseAddress = new Uri(Environment.GetEnvironmentVariable("DORTEREN_ACCOUNT_URL") ?? "https://www.account-service.example/"), Timeout = TimeSpan.FromSeconds(30) };
        // If the file is missing, unreadable or has no install field, the freshly generated
        // installation id is the one kept.
        file = Path.Combine(AppPaths.DataDirectory, "membership.protected"); access = refresh = ""; install=Guid.NewGuid().ToString("N"); pendingOrder="";
        if (!File.Exists(file)) return;
        try
        {
            var raw = CredentialProtection.Unprotect(File.ReadAllBytes(file));
            try
            {
                using var json = JsonDocument.Parse(raw);
                access = json.RootElement.GetProperty("access").GetString() ?? "";
                refresh = json.RootElement.GetProperty("refresh").GetString() ?? "";
                install = json.RootElement.GetProperty("install").GetString() ?? install;
                if (json.RootElement.TryGetProperty("pendingOrder", out var po)) pendingOrder = po.GetString() ?? "";
            }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch { access = refresh = ""; }
    }
    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one pad, trimmed to 43 URL-safe characters.
    /// </summary>
    static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));
    static string Base64Url(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
    public async Task BeginAsync(string callback)
    {
        await gate.WaitAsync();
        try
        {
            state = RandomToken(); verifier = RandomToken(); redirect = callback; pendingUntil=DateTimeOffset.UtcNow.AddMinutes(10);
            // S256 challenge: base64url of the SHA-256 hash of the verifier's ASCII bytes; only
            // the verifier is later sent with the code.
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var url = http.BaseAddress + "auth/desktop?code_challenge_method=S256&lang=en&code_challenge=" + challenge + "&state=" + state+"&redirect_uri="+Uri.EscapeDataString(callback)+"&device_name="+Uri.EscapeDataString(Environment.MachineName);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        finally { gate.Release(); }
    }
    public async Task CompleteAsync(string returnedState, string code)
    {
        await gate.WaitAsync(); try
        {
            // FixedTimeEquals also returns false when the lengths differ, so a state of the wrong
            // length is rejected.
            if (state == null || pendingUntil < DateTimeOffset.UtcNow || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(returnedState))) throw new InvalidOperationException("Sign-in expired or could not be verified. Please sign in again.");
            // The state is cleared before the exchange, so each state can be used once even if the
            // exchange fails.
            state = null;
            var json = await SendAsync("api/v1/desktop/token", new { code, code_verifier = verifier, redirect_uri = redirect, client = new { installation_id=install, device_name=Environment.MachineName, os_name=Environment.OSVersion.VersionString, app_version="1.0.5" } }, false);
            SaveTokens(json); snapshot = json;
        }
        finally { verifier = redirect = null; gate.Release(); }
    }
    public async Task<object> StatusAsync()
    {
        await gate.WaitAsync(); try { if (access == "") return new { signedIn = false, premium = false };
            // On failure the cached snapshot is dropped before the exception propagates.
            try{snapshot=await AuthorizedAsync("api/v1/desktop/status",null);}catch{snapshot=null;throw;}
            var j = snapshot.Value;
            var premium = j.TryGetProperty("license", out var l) && l.GetProperty("status").GetString()=="active" && l.TryGetProperty("plan", out var p) && p.GetString()=="premium";
            // A missing or non-string expires_at means no expiry; an unparsable or past date turns
            // premium off.
            if (premium && l.TryGetProperty("expires_at", out var expiry) && expiry.ValueKind == JsonValueKind.String) premium = DateTimeOffset.TryParse(expiry.GetString(), out var date) && date > DateTimeOffset.UtcNow;
            // Premium is reported only when the entitlements array also contains encryption.
            var hasEncryption = j.TryGetProperty("entitlements", out var ent) && ent.EnumerateArray().Any(x=>x.GetString()=="encryption"); return new { signedIn = true, premium = premium && hasEncryption, account = j.GetProperty("account"), license = l, entitlements = ent }; }
        finally { gate.Release(); }
    }
    public async Task LogoutAsync()
    {
        // Local tokens and the pending order are wiped and saved in finally, even when the server
        // logout fails.
        await gate.WaitAsync(); try { if (access != "") await AuthorizedAsync("api/v1/desktop/logout", new { }); }
        finally { access = refresh = ""; snapshot = null; state = verifier = redirect = null; pendingOrder=""; Save(); gate.Release(); }
    }
    async Task<JsonElement> AuthorizedAsync(string path, object? body)
    {
        // Tokens are refreshed at most once; a second 401, or a failed refresh, propagates to the
        // caller.
        try { return await SendAsync(path, body, true); }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized && refresh != "")
        {
            SaveTokens(await SendAsync("api/v1/auth/refresh", new { refresh_token = refresh }, false));
            return await SendAsync(path, body, true);
        }
    }
    async Task<JsonElement> SendAsync(string path, object? body, bool authenticate)
    {
        // A null body sends a GET; any object, even an empty one, sends a POST with JSON.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (authenticate) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("DorteRen account request failed. Please sign in again or try later.", null, response.StatusCode);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The root is cloned so it stays valid after the document is disposed.
        return document.RootElement.Clone();
    }
    void SaveTokens(JsonElement root)
    {
        access = root.GetProperty("access_token").GetString()!; refresh = root.GetProperty("refresh_token").GetString()!; Save();
    }
    void Save()
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        // Writing to a .tmp file and then moving it over the target means a crash mid-write cannot
        // leave a truncated credential file; the plaintext bytes are zeroed afterwards.
        var json = JsonSerializer.SerializeToUtf8Bytes(new { access, refresh, install, pendingOrder }); try { File.WriteAllBytes(file + ".tmp", CredentialProtection.Protect(json)); File.Move(file + ".tmp", file, true); } finally { CryptographicOperations.ZeroMemory(json); }
    }
}
