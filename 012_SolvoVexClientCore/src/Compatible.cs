/*
 * Defines compatible-mode credentials as a user name and password, and an authentication exception
 * whose message is the localized text found under a given key.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using SolvoVex.Localization;

namespace SolvoVex.Client.Core;

/// <summary>Interoperable compatible-mode credentials.</summary>
public sealed record CompatibleCredentials(string UserName, string Password);

/// <summary>Compatible-mode authentication failure carrying a localized reason text.</summary>
public sealed class CompatibleAuthenticationException : AuthenticationException
{
   /// <summary>
   /// The key is resolved through the language catalog before reaching the base exception.
   /// </summary>
   public CompatibleAuthenticationException(string key) : base(LanguageCatalog.Text(key)) { }
}
