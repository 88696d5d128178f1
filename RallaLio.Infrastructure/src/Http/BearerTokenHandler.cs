/*
 * Attaches the caller's access token to outgoing HTTP requests as it passes them down the handler
 * pipeline. Login, register and social sign-in paths are sent with no credentials. A request that
 * already has a non-Bearer Authorization header is passed through unchanged. On every path the
 * response is linked back to its request.
 */
using System.Net.Http.Headers;
using RallaLio.Application.Authentication;

namespace RallaLio.Infrastructure.Http;

internal sealed class BearerTokenHandler(IAccessTokenProvider tokenProvider) : DelegatingHandler
{
    /// <summary>
    /// The token used for an attempt is stored under this options key. It is removed on anonymous
    /// requests so no stale token rides along with them.
    /// </summary>
    internal static readonly HttpRequestOptionsKey<string> AccessTokenSnapshotKey = new(
        "RallaLio.AccessTokenSnapshot");

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (IsAnonymousAuthenticationEndpoint(request.RequestUri))
        {
            // The Authorization header, the Cookie header and the token snapshot are all cleared,
            // so a credential set by an earlier attempt can't reach these endpoints.
            request.Headers.Authorization = null;
            request.Headers.Remove("Cookie");
            ((IDictionary<string, object?>)request.Options).Remove(AccessTokenSnapshotKey.Key);
            var response = await base.SendAsync(request, cancellationToken);
            // The response gets its request only if the inner handler left that link unset.
            response.RequestMessage ??= request;

            return response;
        }

        var existingAuthorization = request.Headers.Authorization;
        // Any scheme other than Bearer, compared without regard to case, is sent untouched and
        // never fetches a token.
        if (existingAuthorization is not null &&
            !string.Equals(existingAuthorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
        {
            var nonBearerResponse = await base.SendAsync(request, cancellationToken);
            nonBearerResponse.RequestMessage ??= request;

            return nonBearerResponse;
        }

        var explicitToken = existingAuthorization?.Parameter;
        // A Bearer header's own parameter wins over the provider. An empty or whitespace token
        // results in no header and no snapshot.
        var accessToken = explicitToken ?? await tokenProvider.GetAccessTokenAsync(cancellationToken);

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization ??= new AuthenticationHeaderValue("Bearer", accessToken);
            // Persist the token actually used for this attempt on the request
            // options (transport metadata, not an Authorization header copy).
            request.Options.Set(AccessTokenSnapshotKey, accessToken);
        }

        var sentResponse = await base.SendAsync(request, cancellationToken);
        sentResponse.RequestMessage ??= request;

        return sentResponse;
    }

    private static bool IsAnonymousAuthenticationEndpoint(Uri? requestUri)
    {
        // Relative requests carry only a relative URI. Inspect the path without
        // assuming a particular base address scheme; absolute URIs
        // use AbsolutePath and therefore ignore the query string as well.
        var path = requestUri?.IsAbsoluteUri == true
            ? requestUri.AbsolutePath
            : requestUri?.OriginalString.Split('?', 2)[0];

        // "/api/auth/login?next=x" yields the path "/api/auth/login", which matches. The match
        // ignores case.
        return path?.EndsWith("/auth/login", StringComparison.OrdinalIgnoreCase) == true ||
            path?.EndsWith("/auth/register", StringComparison.OrdinalIgnoreCase) == true ||
            path?.Contains("/auth/social/", StringComparison.OrdinalIgnoreCase) == true;
    }
}
