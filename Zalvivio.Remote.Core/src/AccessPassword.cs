/*
 * Checks and creates access passwords. Validate throws when a value breaks the length, whitespace,
 * letter or digit rules. Generate draws random strings from a fixed alphabet until one meets those
 * rules.
 */
using System.Linq;
using System.Security.Cryptography;
namespace Zalvivio.Remote.Core;

public static class AccessPassword
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Validate(string value)
    {
        if (value.Length < 12 || value.Length > 64 || value.Any(char.IsWhiteSpace)
            || !value.Any(char.IsLetter) || !value.Any(char.IsDigit))
            throw new System.InvalidOperationException(
                "Use de 12 a 64 caracteres, com letras e números, sem espaços.");
    }

    /// <summary>Gera uma senha que sempre passa pela validação.</summary>
    public static string Generate()
    {
        // Retry loop: twelve random draws can come out all letters or all digits, which Validate
        // would reject.
        while (true)
        {
            string password = new(Enumerable.Range(0, 12)
                .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)])
                .ToArray());
            if (password.Any(char.IsLetter) && password.Any(char.IsDigit)) return password;
        }
    }
}
