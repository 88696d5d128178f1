/*
 * Stores, reads and deletes generic-password keychain items through the Security and
 * CoreFoundation C APIs, each item found by a service and an account string. Every operation
 * builds its lookup with CreateQuery, wraps each CoreFoundation object in a CFHandle so it is
 * released on dispose, and returns the raw OSStatus for the caller to interpret; only malformed
 * native results and failed allocations throw. Secret bytes copied into CoreFoundation memory are
 * zeroed before release.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RallaLio.Platform.MacOS.SecureStorage;

internal sealed class MacOSKeychainNative : IMacOSKeychainNative
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Passed as the encoding argument of CFStringCreateWithBytes for the UTF-8 bytes produced in
    /// CreateString.
    /// </summary>
    private const uint Utf8Encoding = 0x0800_0100;
    /// <summary>
    /// One limit of 1,048,576 bytes, checked both before storing and after reading.
    /// </summary>
    private const int MaximumSecretBytes = 1_048_576;

    public int Store(string service, string account, byte[] data)
    {
        MacOSPlatformGuard.EnsureSupported();
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > MaximumSecretBytes)
        {
            throw new ArgumentException("The secure storage value is too large.", nameof(data));
        }

        // Disposal runs in reverse declaration order, values, then query, then secret, so both
        // dictionaries give up their references before the secret handle zeroes and releases its
        // bytes.
        using var secret = CreateSecretData(data);
        using var query = CreateQuery(service, account);
        using var values = CreateDictionary();
        // The update attributes hold only the data, so an existing item just gets the new value.
        CFDictionarySetValue(values.Value, Symbols.ValueData, secret.Value);

        // Update first; only ItemNotFound falls through to an add, and every other status, success
        // or failure, is returned as is.
        var status = SecItemUpdate(query.Value, values.Value);
        if (status != KeychainStatus.ItemNotFound)
        {
            return status;
        }

        // The query itself, now with the data added, becomes the attribute set of the new item, so
        // the item carries the same class, service, account and synchronizable values used for
        // lookups.
        CFDictionarySetValue(query.Value, Symbols.ValueData, secret.Value);
        status = SecItemAdd(query.Value, IntPtr.Zero);
        // DuplicateItem after the update reported ItemNotFound is handled by one more update.
        if (status != KeychainStatus.DuplicateItem)
        {
            return status;
        }

        // A fresh query is built because the first one now also carries the value data.
        using var update = CreateQuery(service, account);
        return SecItemUpdate(update.Value, values.Value);
    }

    public int Retrieve(string service, string account, out byte[]? data)
    {
        MacOSPlatformGuard.EnsureSupported();
        data = null;
        using var query = CreateQuery(service, account);
        // ReturnData with MatchLimitOne asks for the value bytes of a single item.
        CFDictionarySetValue(query.Value, Symbols.ReturnData, Symbols.True);
        CFDictionarySetValue(query.Value, Symbols.MatchLimit, Symbols.MatchLimitOne);
        var status = SecItemCopyMatching(query.Value, out var result);
        // Wrapping the result at once releases it on every return and throw; a zero result is an
        // invalid handle and is never released.
        using var storedData = new CFHandle(result);
        if (status != KeychainStatus.Success)
        {
            return status;
        }
        // A success that yields no object, or one that is not CFData, is treated as an invalid
        // value rather than returned.
        if (result == IntPtr.Zero || CFGetTypeID(result) != CFDataGetTypeID())
        {
            throw new InvalidOperationException("The secure storage returned an invalid value.");
        }

        var length = CFDataGetLength(result);
        if (length < 0 || length > MaximumSecretBytes)
        {
            throw new InvalidOperationException("The secure storage returned an invalid value length.");
        }

        data = new byte[(int)length];
        // An empty item gives a zero-length array without asking for the byte pointer.
        if (data.Length > 0)
        {
            var pointer = CFDataGetBytePtr(result);
            if (pointer == IntPtr.Zero)
            {
                throw new InvalidOperationException("The secure storage returned an invalid value.");
            }
            Marshal.Copy(pointer, data, 0, data.Length);
        }
        return status;
    }

    public int Remove(string service, string account)
    {
        MacOSPlatformGuard.EnsureSupported();
        using var query = CreateQuery(service, account);
        return SecItemDelete(query.Value);
    }

    /// <summary>
    /// Builds the lookup dictionary shared by all three operations; the caller owns the returned
    /// handle, and it is disposed here only if a later step throws.
    /// </summary>
    private static CFHandle CreateQuery(string service, string account)
    {
        var query = CreateDictionary();
        try
        {
            // These string handles are released when the block ends, while the dictionary, created
            // with CFType callbacks, keeps its own references to them.
            using var serviceValue = CreateString(service);
            using var accountValue = CreateString(account);
            CFDictionarySetValue(query.Value, Symbols.Class, Symbols.GenericPassword);
            CFDictionarySetValue(query.Value, Symbols.Service, serviceValue.Value);
            CFDictionarySetValue(query.Value, Symbols.Account, accountValue.Value);
            // Every query, and so every item added from one, has Synchronizable set to false.
            CFDictionarySetValue(query.Value, Symbols.Synchronizable, Symbols.False);
            return query;
        }
        catch
        {
            query.Dispose();
            throw;
        }
    }

    private static CFHandle CreateDictionary() =>
        RequiredHandle(CFDictionaryCreateMutable(IntPtr.Zero, 0, Symbols.DictionaryKeyCallbacks, Symbols.DictionaryValueCallbacks));

    private static CFHandle CreateString(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The explicit byte count builds the string from the whole UTF-8 array, with no terminator
        // needed.
        return RequiredHandle(CFStringCreateWithBytes(IntPtr.Zero, bytes, bytes.Length, Utf8Encoding, false));
    }

    private static CFHandle CreateSecretData(byte[] value)
    {
        // clearData makes the handle overwrite this buffer with zeros before releasing it.
        var handle = RequiredHandle(CFDataCreateMutable(IntPtr.Zero, value.Length), clearData: true);
        CFDataAppendBytes(handle.Value, value, value.Length);
        return handle;
    }

    private static CFHandle RequiredHandle(IntPtr value, bool clearData = false)
    {
        if (value == IntPtr.Zero)
        {
            throw new InvalidOperationException("A native secure storage allocation failed.");
        }
        return new CFHandle(value, clearData);
    }

    /// <summary>
    /// Owns one CoreFoundation reference and releases it with CFRelease when disposed or finalized.
    /// </summary>
    private sealed class CFHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private readonly bool clearData;

        internal CFHandle(IntPtr value, bool clearData = false)
            : base(true)
        {
            this.clearData = clearData;
            SetHandle(value);
        }

        internal IntPtr Value => DangerousGetHandle();

        protected override bool ReleaseHandle()
        {
            if (clearData)
            {
                // The length is read at release time, so the full current contents are zeroed, one
                // byte at a time.
                var byteLength = CFDataGetLength(handle);
                var mutablePointer = CFDataGetMutableBytePtr(handle);
                if (mutablePointer != IntPtr.Zero)
                {
                    for (var index = 0; index < byteLength; index++)
                    {
                        Marshal.WriteByte(mutablePointer, index, 0);
                    }
                }
            }
            CFRelease(handle);
            return true;
        }
    }

    /// <summary>
    /// Loads both frameworks and resolves their exported constants when the class is first used; a
    /// load or lookup failure surfaces as TypeInitializationException, and every later access fails
    /// the same way.
    /// </summary>
    private static class Symbols
    {
        private static readonly IntPtr SecurityHandle = NativeLibrary.Load(Security);
        private static readonly IntPtr FoundationHandle = NativeLibrary.Load(CoreFoundation);

        internal static readonly IntPtr Class = SecurityValue("kSecClass");
        internal static readonly IntPtr GenericPassword = SecurityValue("kSecClassGenericPassword");
        internal static readonly IntPtr Service = SecurityValue("kSecAttrService");
        internal static readonly IntPtr Account = SecurityValue("kSecAttrAccount");
        internal static readonly IntPtr Synchronizable = SecurityValue("kSecAttrSynchronizable");
        internal static readonly IntPtr ValueData = SecurityValue("kSecValueData");
        internal static readonly IntPtr ReturnData = SecurityValue("kSecReturnData");
        internal static readonly IntPtr MatchLimit = SecurityValue("kSecMatchLimit");
        internal static readonly IntPtr MatchLimitOne = SecurityValue("kSecMatchLimitOne");
        /// <summary>
        /// Exported CF constants are global variables holding object pointers, so the export
        /// address is dereferenced to get the object itself.
        /// </summary>
        internal static readonly IntPtr True = Marshal.ReadIntPtr(NativeLibrary.GetExport(FoundationHandle, "kCFBooleanTrue"));
        internal static readonly IntPtr False = Marshal.ReadIntPtr(NativeLibrary.GetExport(FoundationHandle, "kCFBooleanFalse"));
        /// <summary>
        /// The callback exports are structures, so their address is passed as is, not dereferenced.
        /// </summary>
        internal static readonly IntPtr DictionaryKeyCallbacks = NativeLibrary.GetExport(FoundationHandle, "kCFTypeDictionaryKeyCallBacks");
        internal static readonly IntPtr DictionaryValueCallbacks = NativeLibrary.GetExport(FoundationHandle, "kCFTypeDictionaryValueCallBacks");

        private static IntPtr SecurityValue(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(SecurityHandle, name));
    }

    [DllImport(Security)]
    private static extern int SecItemUpdate(IntPtr query, IntPtr attributes);

    [DllImport(Security)]
    private static extern int SecItemAdd(IntPtr attributes, IntPtr result);

    [DllImport(Security)]
    private static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);

    [DllImport(Security)]
    private static extern int SecItemDelete(IntPtr query);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDictionaryCreateMutable(
        IntPtr allocator,
        nint capacity,
        IntPtr keyCallbacks,
        IntPtr valueCallbacks);

    [DllImport(CoreFoundation)]
    private static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFStringCreateWithBytes(
        IntPtr allocator,
        byte[] bytes,
        nint length,
        uint encoding,
        [MarshalAs(UnmanagedType.U1)] bool isExternalRepresentation);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataCreateMutable(IntPtr allocator, nint capacity);

    [DllImport(CoreFoundation)]
    private static extern void CFDataAppendBytes(IntPtr data, byte[] bytes, nint length);

    [DllImport(CoreFoundation)]
    private static extern nint CFDataGetLength(IntPtr data);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataGetBytePtr(IntPtr data);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataGetMutableBytePtr(IntPtr data);

    [DllImport(CoreFoundation)]
    private static extern nuint CFGetTypeID(IntPtr value);

    [DllImport(CoreFoundation)]
    private static extern nuint CFDataGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr value);
}
