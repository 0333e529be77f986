/*
 * Encrypts a string with Windows DPAPI in the current-user scope and Base64-encodes the result,
 * and reverses both steps; only the same Windows user can decrypt, and both directions must share
 * the Entropie bytes and UTF-16 encoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace co_zpracování
{
    static class Krypt
    {
        static byte[] Entropie = { 0x00, 0x00, 0x00, 0x00, 0x00 };

        //generujeme kód závislý na uživatelském jméně a heslu
        internal static string Kryptuj(string text)
        {
            byte[] prostyText = Encoding.Unicode.GetBytes(text);
            byte[] klic = ProtectedData.Protect(prostyText, Entropie, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(klic);
        }
        internal static string Dekryptuj(string kod)
        {
            byte[] klic = Convert.FromBase64String(kod);
            byte[] prostyText = ProtectedData.Unprotect(klic, Entropie, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.Unicode.GetString(prostyText);

        }


    }
}
