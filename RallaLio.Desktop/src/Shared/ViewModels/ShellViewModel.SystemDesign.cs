using System.Net.Http;
using RallaLio.Application.Common;

namespace RallaLio.Desktop.Shared.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Binds the design store to the signed-in account and asks the server for the design
    /// capabilities. Success makes the design toggle available; a failure offers a retry. A result
    /// that arrives after the sign-in changed is dropped.
    /// </summary>
    private async Task DetectSystemDesignAsync(long owner, CancellationToken token)
    {
        if (systemDesign is null || !IsCurrentAuthentication(owner)) return;
        CanRetrySystemDesign = false;
        try
        {
            await systemDesign.SetAccountAsync(authenticatedAccountId, token);
            await systemDesign.LoadCapabilitiesAsync(token);
            if (!IsCurrentAuthentication(owner) || token.IsCancellationRequested) return;
            IsSystemDesignAvailable = true;
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or IOException
            or System.Text.Json.JsonException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException
            or OperationCanceledException && !token.IsCancellationRequested)
        {
            if (!IsCurrentAuthentication(owner)) return;
            IsSystemDesignAvailable = false;
            CanRetrySystemDesign = true;
            LogOperationFailure(logger, exception, "system-design-detection", null, null);
        }
    }
}
