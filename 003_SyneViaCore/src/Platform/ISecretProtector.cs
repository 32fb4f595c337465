/*
 * Declares a two-way secret protector: Protect returns a string that Unprotect takes back as
 * base64.
 */
using SyneVia.Core.Configuration;
using SyneVia.Core.Services;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Platform;

public interface ISecretProtector
{
    string Protect(string plainText);
    string Unprotect(string protectedBase64);
}
