// Stand-in for the product's backend server: accounts (register, login, me, logout), the social
// sign-in provider stand-in with PKCE, the billing stand-in (always unpaid unless a test marked
// the account paid in-process), the telemetry ping and the analytics batch intake.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RallaLio.Backend;

internal static partial class AccountRoutes
{
    private const string CallbackUri = "rallalio://auth/callback";
    private static readonly (string Id, string Name)[] Providers = [("google", "Google"), ("yandex", "Yandex"), ("vk", "VK ID")];

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"^[A-Za-z0-9\-._~]{43,128}$")]
    private static partial Regex PkcePattern();

    public static void Map(RouteGroupBuilder v1, BackendStore store)
    {
        v1.MapPost("auth/register", Handlers.Anon(store, Register));
        v1.MapPost("auth/login", Handlers.Anon(store, Login));
        v1.MapGet("auth/me", Handlers.Auth(store, req => Reply.Data(User(req.Account))));
        v1.MapPost("auth/logout", Handlers.Auth(store, req =>
        {
            req.Store.Tokens.Remove(req.Http.Request.Headers.Authorization.ToString()[7..].Trim());
            return Reply.Data(new { message = "Logged out." });
        }));
        v1.MapGet("me/subscription", Handlers.Auth(store, req => Reply.Data(new
        {
            status = req.Paid ? "active" : null, plan = req.Paid ? "pro" : null, can_use_ai = req.Paid,
            ends_at = req.Paid ? req.Account.CreatedAt.AddDays(30) : (DateTimeOffset?)null
        })));
        v1.MapGet("auth/social/providers", Handlers.Anon(store, _ => Reply.Data(new { providers = Providers.Select(p => new { id = p.Id, name = p.Name }) })));
        v1.MapPost("auth/social/{provider}/start", Handlers.Anon(store, StartSocial));
        v1.MapGet("auth/social/{provider}/authorize", Handlers.Anon(store, Authorize));
        v1.MapPost("auth/social/exchange", Handlers.Anon(store, ExchangeSocial));
        v1.MapGet("telemetry/ping", Handlers.Auth(store, req => !Consented(req)
            ? Reply.Error(403, "performance_consent_required", "Performance consent is required.")
            : Reply.Data(new { probe_id = Guid.NewGuid().ToString("D"), probe_token = BackendStore.NewSecret(24) })));
        v1.MapPost("analytics/events/batch", Handlers.Auth(store, AcceptEvents));
    }

    private static bool Consented(Req req) => string.Equals(req.Header("X-Performance-Consent"), "granted", StringComparison.OrdinalIgnoreCase);

    internal static object User(Account a) => new { id = a.Id, email = a.Email, name = a.Name, avatar_url = (string?)null, locale = "ru", email_verified_at = a.CreatedAt };

    private static Reply Authenticated(Req req, Account account, int status = 200) =>
        Reply.Data(new { user = User(account), access_token = req.Store.IssueToken(account), token_type = "Bearer" }, status);

    private static IResult Register(Req req)
    {
        var v = new Validator(req.Body);
        var email = v.String("email", required: true);
        var password = v.String("password", required: true);
        if (email is not null && !EmailPattern().IsMatch(email)) v.Add("email", "The email field must be a valid email address.");
        else if (email is not null && req.Store.Accounts.ContainsKey(email)) v.Add("email", "The email has already been taken.");
        if (password is not null && password.Length < 8) v.Add("password", "The password field must be at least 8 characters.");
        else if (password is not null && password != v.String("password_confirmation")) v.Add("password", "The password field confirmation does not match.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(BackendStore.NewId("usr"), email!, email!.Split('@')[0], salt, Account.Hash(password!, salt));
        req.Store.Accounts[account.Email] = account;
        return Authenticated(req, account, 201);
    }

    private static IResult Login(Req req)
    {
        var v = new Validator(req.Body);
        var email = v.String("email", required: true);
        var password = v.String("password", required: true);
        if (v.Failed) return Reply.Invalid(v.Errors);
        // A wrong password or unknown email is a 422 (never a 401 on an anonymous endpoint).
        if (!req.Store.Accounts.TryGetValue(email!, out var account) || account.PasswordHash.Length == 0
            || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Account.Hash(password!, account.Salt)))
        {
            const string Message = "These credentials do not match our records.";
            return Reply.Error(422, "invalid_credentials", Message, new Dictionary<string, string[]> { ["email"] = [Message] });
        }
        return Authenticated(req, account);
    }

    private static IResult StartSocial(Req req)
    {
        var provider = req.Route("provider");
        if (!Providers.Any(p => p.Id == provider)) return Reply.Error(404, "social_auth_unavailable", "This sign-in provider is not available.");
        var v = new Validator(req.Body);
        var challenge = v.String("code_challenge", required: true, max: 128);
        v.OneOf("code_challenge_method", true, "S256");
        var state = v.String("state", required: true, max: 512);
        if (challenge is not null && !PkcePattern().IsMatch(challenge)) v.Add("code_challenge", "The code_challenge field format is invalid.");
        if ((v.String("redirect_uri", max: 2048) ?? CallbackUri) != CallbackUri) v.Add("redirect_uri", "The selected redirect_uri is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        var attempt = new SocialAttempt(provider, challenge!, state!);
        req.Store.SocialAttempts[attempt.RequestId] = attempt;
        var url = $"{BackendStandIn.BrowserOrigin(req.Http)}/api/v1/auth/social/{provider}/authorize?request={attempt.RequestId}";
        return Reply.Data(new { authorization_url = url, state = attempt.State, expires_at = attempt.ExpiresAt });
    }

    /// <summary>
    /// The provider's consent page, answered at once: a 302 to the app's callback with a one-time
    /// code. The signed-in identity is one stand-in user per provider ({provider}.user@social.rallalio.test).
    /// </summary>
    private static IResult Authorize(Req req)
    {
        var query = req.Http.Request.Query;
        if (!req.Store.SocialAttempts.TryGetValue(query["request"].ToString(), out var attempt)
            || attempt.Provider != req.Route("provider") || attempt.Code is not null || attempt.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return Reply.Error(404, "social_auth_expired", "This sign-in request has expired. Start again from the app.");
        }
        attempt.Email = $"{attempt.Provider}.user@social.rallalio.test";
        attempt.Code = BackendStore.NewSecret(24);
        req.Store.SocialCodes[attempt.Code] = attempt;
        return Results.Redirect($"{CallbackUri}?code={attempt.Code}&state={Uri.EscapeDataString(attempt.State)}");
    }

    private static IResult ExchangeSocial(Req req)
    {
        var v = new Validator(req.Body);
        var code = v.String("code", required: true, max: 512);
        var verifier = v.String("code_verifier", required: true, max: 128);
        if (verifier is not null && !PkcePattern().IsMatch(verifier)) v.Add("code_verifier", "The code_verifier field format is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        // A code is good for one exchange only, whether or not the verifier matches.
        if (!req.Store.SocialCodes.Remove(code!, out var attempt) || attempt.ExpiresAt < DateTimeOffset.UtcNow)
        {
            const string Message = "This sign-in code is invalid or has expired.";
            return Reply.Error(422, "social_auth_expired", Message, new Dictionary<string, string[]> { ["code"] = [Message] });
        }
        req.Store.SocialAttempts.Remove(attempt.RequestId);
        var expected = System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier!)));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(attempt.CodeChallenge)))
        {
            return Reply.Invalid("code_verifier", "The code verifier does not match the code challenge.");
        }
        if (!req.Store.Accounts.TryGetValue(attempt.Email!, out var account))
        {
            req.Store.Accounts[attempt.Email!] = account = new Account(BackendStore.NewId("usr"), attempt.Email!, attempt.Email!.Split('@')[0], [], []);
        }
        return Authenticated(req, account);
    }

    /// <summary>Checks each event the way the client writes them; answers exactly 202.</summary>
    private static IResult AcceptEvents(Req req)
    {
        if (Validator.Find(req.Body, "events") is not JsonArray events || events.Count is 0 or > 50)
        {
            return Reply.Invalid("events", "The events field must be an array of 1 to 50 events.");
        }
        var errors = new Dictionary<string, string[]>();
        for (var i = 0; i < events.Count; i++)
        {
            var item = new Validator(events[i] as JsonObject ?? []);
            if (!Guid.TryParse(item.String("client_event_id"), out _)) errors[$"events.{i}.client_event_id"] = ["The client_event_id field must be a UUID."];
            if (!DateTimeOffset.TryParse(item.String("occurred_at"), out _)) errors[$"events.{i}.occurred_at"] = ["The occurred_at field must be a date."];
            var name = item.String("event", max: 100);
            if (string.IsNullOrWhiteSpace(name) || (name == "network_probe_measured" && !Consented(req)))
            {
                errors[$"events.{i}.event"] = [name is null ? "The event field is required." : "Performance events require performance consent."];
            }
        }
        return errors.Count > 0 ? Reply.Invalid(errors) : Reply.Data(new { accepted = events.Count }, 202);
    }
}
