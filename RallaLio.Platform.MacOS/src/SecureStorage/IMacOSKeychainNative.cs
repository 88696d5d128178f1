/*
 * Stores, reads and removes bytes by service and account, returning int statuses.
 */
namespace RallaLio.Platform.MacOS.SecureStorage;

internal interface IMacOSKeychainNative
{
    int Store(string service, string account, byte[] data);
    int Retrieve(string service, string account, out byte[]? data);
    int Remove(string service, string account);
}
