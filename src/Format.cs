using System.Globalization;

namespace HexaFacile;

/// <summary>Nombres et tailles à la française, lecture des nombres et des octets tapés en hexadécimal.</summary>
public static class Format
{
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Chiffres groupés par trois : « 300 000 ».</summary>
    public static string Nombre(long n) => n.ToString("N0", Fr);

    /// <summary>Taille lisible, en base 1024 : « 512 octets », « 1,5 Ko », « 2 Go ».</summary>
    public static string Taille(long n)
    {
        if (n < 1024) return Nombre(n) + " octets";
        string[] unites = { "Ko", "Mo", "Go", "To" };
        double v = n / 1024.0;
        int i = 0;
        for (; v >= 1024 && i < unites.Length - 1; i++) v /= 1024;
        return v.ToString("0.#", Fr) + " " + unites[i];
    }

    /// <summary>
    /// Décimal (512), hexadécimal avec 0x devant ou h derrière (0x1BE, 7E00h), ou chiffres
    /// hexadécimaux contenant une lettre (1BE).
    /// </summary>
    public static bool LireNombre(string texte, out long n)
    {
        string t = (texte ?? "").Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Hexa(t[2..], out n);
        if (t.EndsWith('h') || t.EndsWith('H')) return Hexa(t[..^1], out n);
        if (long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return true;
        n = 0;
        return t.Any(char.IsLetter) && Hexa(t, out n);
    }

    private static bool Hexa(string t, out long n)
        => long.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out n) && n >= 0;

    /// <summary>Octets écrits en hexadécimal (« 55 AA », « 4D5A9000 ») ; null si ce n'en est pas.</summary>
    public static byte[]? LireHexa(string? texte)
    {
        string t = string.Concat((texte ?? "").Where(c => !char.IsWhiteSpace(c)));
        if (t.Length == 0 || t.Length % 2 != 0 || !t.All(Uri.IsHexDigit)) return null;
        return Convert.FromHexString(t);
    }
}
