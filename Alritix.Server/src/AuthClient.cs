/*
 * Signs a player in by one of three routes against an account server whose base URL the caller
 * supplies. The routes are a tag and password posted as JSON; a Microsoft sign-in that opens the
 * system browser and then polls until the server reports a result; and a saved token posted back
 * for checking. Every route returns an AuthResult rather than throwing, and any exception,
 * including a timeout of the shared HttpClient, becomes an Unreachable outcome. Response bodies
 * are read with Field, which pulls one top-level string property and yields null for anything
 * else; callers fill gaps with fixed fallback messages.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Alritix;

/// <summary>
/// Credential check against the first-party account server before a player is connected to the
/// game server. Registration and password changes are still online-only, but a Microsoft
/// account may optionally save an Alritix auto-login token.
///
/// <para>With the account server offline nobody can be verified, so login fails.</para>
/// </summary>
public static class AuthClient
{
    /// <summary>
    /// One client serves every call, so connections are reused. A request that runs past five
    /// seconds is cancelled and throws, and the catch blocks report it as Unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task<AuthResult> LoginAsync(string baseUrl, string tag, string password)
    {
        try
        {
            // TrimEnd lets a base URL given with or without trailing slashes produce exactly one
            // slash before the path.
            string url  = baseUrl.TrimEnd('/') + "/api/login";
            string body = JsonSerializer.Serialize(new LoginBody { username = tag, password = password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp    = await Http.PostAsync(url, content);
            string json = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                return new AuthResult { Outcome = AuthOutcome.Success, Tag = tag, Name = Field(json, "name") ?? tag };
            // The server reports its own database errors as 500, which is not the player's
            // fault and must not be shown as a wrong password.
            if ((int)resp.StatusCode >= 500)
                return new AuthResult { Outcome = AuthOutcome.Unreachable, Error = "Account server unreachable." };
            return new AuthResult { Outcome = AuthOutcome.BadCredentials, Error = Field(json, "error") ?? "Wrong tag or password." };
        }
        catch
        {
            return new AuthResult { Outcome = AuthOutcome.Unreachable, Error = "Account server unreachable." };
        }
    }

    public static async Task<AuthResult> LoginWithMicrosoftAsync(string baseUrl)
    {
        try
        {
            string startUrl = baseUrl.TrimEnd('/') + "/api/auth/microsoft/start?device=1&returnUrl=/";
            using var startResp = await Http.GetAsync(startUrl);
            string startJson = await startResp.Content.ReadAsStringAsync();
            if (!startResp.IsSuccessStatusCode)
                return new AuthResult { Outcome = AuthOutcome.BadCredentials, Error = Field(startJson, "error") ?? "Microsoft sign-in is unavailable." };

            string? session = Field(startJson, "session");
            string? url = Field(startJson, "url");
            if (string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(url))
                return new AuthResult { Outcome = AuthOutcome.Unreachable, Error = "Account server returned an invalid Microsoft sign-in session." };

            // Microsoft rejects sign-in inside embedded webviews; hand the URL to the
            // system browser instead.
            OpenBrowser(url);

            // 150 polls two seconds apart give the browser sign-in roughly five minutes. The
            // poll's HTTP status is not checked; only the status field decides. Anything other
            // than pending or complete, including a missing field or a non-JSON body, ends the
            // wait as BadCredentials.
            for (int attempt = 0; attempt < 150; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                string pollUrl = $"{baseUrl.TrimEnd('/')}/api/auth/microsoft/device/poll?session={Uri.EscapeDataString(session)}";
                using var pollResp = await Http.GetAsync(pollUrl);
                string json = await pollResp.Content.ReadAsStringAsync();
                string? status = Field(json, "status");
                if (status == "pending")
                    continue;
                if (status == "complete")
                {
                    string? tag = Field(json, "username");
                    // Only this route returns a Token; Tag is null if the reply has no string
                    // username.
                    return new AuthResult { Outcome = AuthOutcome.Success, Tag = tag, Name = Field(json, "name") ?? tag, Token = Field(json, "token") };
                }
                return new AuthResult { Outcome = AuthOutcome.BadCredentials, Error = Field(json, "error") ?? "Microsoft sign-in failed." };
            }

            return new AuthResult { Outcome = AuthOutcome.Unreachable, Error = "Microsoft sign-in timed out." };
        }
        catch
        {
            return new AuthResult { Outcome = AuthOutcome.Unreachable, Error = "Account server unreachable." };
        }
    }

    public static async Task<AuthResult> LoginWithTokenAsync(string baseUrl, string token)
    {
        try
        {
            string body = JsonSerializer.Serialize(new TokenBody { token = token });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(baseUrl.TrimEnd('/') + "/api/auth/game/token", content);
            string json = await resp.Content.ReadAsStringAsync();
            // Unlike LoginAsync, a 5xx reply here is reported as BadCredentials. Tag and Name come
            // straight from the reply with no fallback.
            if (resp.IsSuccessStatusCode)
                return new AuthResult { Outcome = AuthOutcome.Success, Tag = Field(json, "username"), Name = Field(json, "name") };
            return new AuthResult { Outcome = AuthOutcome.BadCredentials, Error = Field(json, "error") ?? "Saved Microsoft login is no longer valid." };
        }
        catch
        {
            return new AuthResult { Outcome = AuthOutcome.Unreachable, Error = "Account server unreachable." };
        }
    }

    /// <summary>
    /// Failures to launch are swallowed, so polling still runs even when no browser opened.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        // Only web addresses are handed to the shell, never paths or other schemes.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return;
        try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Parses the whole body on every call. Invalid JSON, a non-object root, a missing property or
    /// a non-string value such as 42 all give null.
    /// </summary>
    private static string? Field(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The lower-case property names are serialized as written, giving the keys username, password
    /// and token in the request body.
    /// </summary>
    private class LoginBody { public string? username { get; set; } public string? password { get; set; } }
    private class TokenBody { public string? token { get; set; } }
}
