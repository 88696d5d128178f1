// Stand-in for the product's backend server: accounts (register, login, me, logout), the social
// sign-in provider stand-in with PKCE, the billing stand-in (always unpaid unless a test marked
// the account paid in-process), the telemetry ping and the analytics batch intake.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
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

    public static void Map(RouteGroupBuilder v1, WebApplication app, BackendStore store)
    {
        v1.MapPost("auth/register", Handlers.Anon(store, Register));
        v1.MapPost("auth/login", Handlers.Anon(store, Login));
        v1.MapGet("auth/me", Handlers.Auth(store, req => Reply.Data(User(req.Account))));
        v1.MapPost("auth/logout", Handlers.Auth(store, req =>
        {
            req.Store.Tokens.Remove(req.Http.Request.Headers.Authorization.ToString()[7..].Trim());
            return Reply.Data(new { message = "Logged out." });
        }));
        v1.MapGet("me/subscription", Handlers.Auth(store, req => Reply.Data(req.Paid
            ? new { status = (string?)"active", plan = (string?)"pro", can_use_ai = true, ends_at = (DateTimeOffset?)req.Account.CreatedAt.AddDays(30) }
            : new { status = (string?)null, plan = (string?)null, can_use_ai = false, ends_at = (DateTimeOffset?)null })));

        v1.MapGet("auth/social/providers", Handlers.Anon(store, _ =>
            Reply.Data(new { providers = Providers.Select(p => new { id = p.Id, name = p.Name }) })));
        v1.MapPost("auth/social/{provider}/start", Handlers.Anon(store, StartSocial));
        v1.MapGet("auth/social/{provider}/authorize", Handlers.Anon(store, Authorize));
        v1.MapPost("auth/social/exchange", Handlers.Anon(store, ExchangeSocial));

        v1.MapGet("telemetry/ping", Handlers.Auth(store, req =>
            !string.Equals(req.Header("X-Performance-Consent"), "granted", StringComparison.OrdinalIgnoreCase)
                ? Reply.Error(403, "performance_consent_required", "Performance consent is required.")
                : Reply.Data(new { probe_id = Guid.NewGuid().ToString("D"), probe_token = BackendStore.NewSecret(24) })));
        v1.MapPost("analytics/events/batch", Handlers.Auth(store, AcceptEvents));
    }

    internal static object User(Account account) => new
    {
        id = account.Id,
        email = account.Email,
        name = account.Name,
        avatar_url = (string?)null,
        locale = "ru",
        email_verified_at = account.CreatedAt
    };

    private static Reply Authenticated(Req req, Account account, int status = 200) =>
        Reply.Data(new { user = User(account), access_token = req.Store.IssueToken(account), token_type = "Bearer" }, status);

    private static IResult Register(Req req)
    {
        var v = new Validator(req.Body);
        var email = v.String("email", required: true);
        var password = v.String("password", required: true);
        var confirmation = v.String("password_confirmation");
        if (email is not null && !EmailPattern().IsMatch(email)) v.Add("email", "The email field must be a valid email address.");
        else if (email is not null && req.Store.Accounts.ContainsKey(email)) v.Add("email", "The email has already been taken.");
        if (password is not null && password.Length < 8) v.Add("password", "The password field must be at least 8 characters.");
        else if (password is not null && password != confirmation) v.Add("password", "The password field confirmation does not match.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account
        {
            Id = BackendStore.NewId("usr"),
            Email = email!,
            Name = email![..email!.IndexOf('@')],
            PasswordSalt = salt,
            PasswordHash = Account.Hash(password!, salt)
        };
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
            || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Account.Hash(password!, account.PasswordSalt)))
        {
            return Reply.Error(422, "invalid_credentials", "These credentials do not match our records.",
                new Dictionary<string, string[]> { ["email"] = ["These credentials do not match our records."] });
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
        var redirect = v.String("redirect_uri", max: 2048) ?? CallbackUri;
        if (challenge is not null && !PkcePattern().IsMatch(challenge)) v.Add("code_challenge", "The code challenge field format is invalid.");
        if (redirect != CallbackUri) v.Add("redirect_uri", "The selected redirect uri is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        var attempt = new SocialAttempt
        {
            RequestId = BackendStore.NewSecret(18),
            Provider = provider,
            CodeChallenge = challenge!,
            State = state!,
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10)
        };
        req.Store.SocialAttempts[attempt.RequestId] = attempt;
        var request = req.Http.Request;
        var url = $"{request.Scheme}://{request.Host}{request.PathBase}/api/v1/auth/social/{provider}/authorize?request={Uri.EscapeDataString(attempt.RequestId)}";
        return Reply.Data(new { authorization_url = url, state = attempt.State, expires_at = attempt.ExpiresAt });
    }

    /// <summary>
    /// The provider's consent page, answered at once: a 302 to the app's callback with a one-time
    /// code (or error=access_denied when the query says decision=deny). The signed-in identity is
    /// the login_hint if one is given, else one stand-in user per provider.
    /// </summary>
    private static IResult Authorize(Req req)
    {
        var query = req.Http.Request.Query;
        if (!req.Store.SocialAttempts.TryGetValue(query["request"].ToString(), out var attempt)
            || attempt.Provider != req.Route("provider") || attempt.Code is not null || attempt.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return Reply.Error(404, "social_auth_expired", "This sign-in request has expired. Start again from the app.");
        }
        var state = Uri.EscapeDataString(attempt.State);
        if (query["decision"] == "deny")
        {
            req.Store.SocialAttempts.Remove(attempt.RequestId);
            return Results.Redirect($"{CallbackUri}?error=access_denied&state={state}");
        }
        var hint = query["login_hint"].ToString().Trim();
        attempt.Email = EmailPattern().IsMatch(hint) ? hint : $"{attempt.Provider}.user@social.rallalio.test";
        attempt.Code = BackendStore.NewSecret(24);
        req.Store.SocialCodes[attempt.Code] = attempt;
        return Results.Redirect($"{CallbackUri}?code={Uri.EscapeDataString(attempt.Code)}&state={state}");
    }

    private static IResult ExchangeSocial(Req req)
    {
        var v = new Validator(req.Body);
        var code = v.String("code", required: true, max: 512);
        var verifier = v.String("code_verifier", required: true, max: 128);
        if (verifier is not null && !PkcePattern().IsMatch(verifier)) v.Add("code_verifier", "The code verifier field format is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        // A code is good for one exchange only, whether or not the verifier matches.
        if (!req.Store.SocialCodes.Remove(code!, out var attempt) || attempt.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return Reply.Error(422, "social_auth_expired", "This sign-in code is invalid or has expired.",
                new Dictionary<string, string[]> { ["code"] = ["This sign-in code is invalid or has expired."] });
        }
        req.Store.SocialAttempts.Remove(attempt.RequestId);
        var expected = System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier!)));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(attempt.CodeChallenge)))
        {
            return Reply.Invalid(new Dictionary<string, string[]> { ["code_verifier"] = ["The code verifier does not match the code challenge."] });
        }
        if (!req.Store.Accounts.TryGetValue(attempt.Email!, out var account))
        {
            account = new Account { Id = BackendStore.NewId("usr"), Email = attempt.Email!, Name = attempt.Email![..attempt.Email!.IndexOf('@')] };
            req.Store.Accounts[account.Email] = account;
        }
        return Authenticated(req, account);
    }

    /// <summary>Checks each event the way the client writes them; answers exactly 202.</summary>
    private static IResult AcceptEvents(Req req)
    {
        var errors = new Dictionary<string, string[]>(StringComparer.Ordinal);
        if (Validator.Find(req.Body, "events") is not JsonArray events || events.Count is 0 or > 50)
        {
            return Reply.Invalid(new Dictionary<string, string[]> { ["events"] = ["The events field must be an array of 1 to 50 events."] });
        }
        var consent = string.Equals(req.Header("X-Performance-Consent"), "granted", StringComparison.OrdinalIgnoreCase);
        for (var i = 0; i < events.Count; i++)
        {
            var item = events[i] as JsonObject ?? [];
            var v = new Validator(item);
            if (!Guid.TryParse(v.String("client_event_id", required: true), out _)) errors.TryAdd($"events.{i}.client_event_id", ["The client event id must be a UUID."]);
            var name = v.String("event", required: true, max: 100);
            if (!DateTimeOffset.TryParse(v.String("occurred_at", required: true), out _)) errors.TryAdd($"events.{i}.occurred_at", ["The occurred at field must be a valid date."]);
            if (Validator.Find(item, "properties") is { } properties && properties is not JsonObject) errors.TryAdd($"events.{i}.properties", ["The properties field must be an object."]);
            if (name == "network_probe_measured" && !consent)
            {
                errors.TryAdd($"events.{i}.event", ["Performance events require performance consent."]);
            }
            foreach (var (key, value) in v.Errors) errors.TryAdd($"events.{i}.{key}", value);
        }
        return errors.Count > 0 ? Reply.Invalid(errors) : Reply.Data(new { accepted = events.Count }, 202);
    }
}
