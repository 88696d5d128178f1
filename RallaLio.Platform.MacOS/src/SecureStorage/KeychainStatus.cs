/*
 * Named integer status codes: success, item not found, duplicate item.
 */
namespace RallaLio.Platform.MacOS.SecureStorage;

internal static class KeychainStatus
{
    internal const int Success = 0;
    internal const int ItemNotFound = -25300;
    internal const int DuplicateItem = -25299;
}
