/*
 * Turns the bytes under the cursor into display strings, one per entry of Noms and at the same
 * index. Valeurs reads 16-, 32- and 64-bit words in the chosen byte order. It reads the 32- and
 * 64-bit words once and reuses them for the signed, floating-point and date readings. Any reading
 * that needs more bytes than the n valid ones gets a dash. The static constructor prepares the
 * Windows-1252 encoding. Car, Utf8, Date and DateDos format a value or replace it with a message
 * in brackets.
 */
using System.Buffers.Binary;
using System.Text;

namespace HexaFacile;

/// Décodage du curseur : toutes les interprétations possibles des octets à partir de l'offset courant.
public static class Inspecteur
{
    /// <summary>
    /// The order here is the contract with Valeurs: t[i] must hold the reading named Noms[i], so
    /// adding a name means adding its slot there too.
    /// </summary>
    public static readonly string[] Noms =
    {
        "Binaire", "Octet", "Octet signé", "Entier 16 bits", "Entier 16 bits signé",
        "Entier 32 bits", "Entier 32 bits signé", "Entier 64 bits", "Entier 64 bits signé",
        "Décimal 32 bits", "Décimal 64 bits", "Caractère (Windows-1252)", "Caractère UTF-8",
        "Caractère UTF-16", "Date Unix (32 bits)", "Date Windows (FILETIME)", "Date DOS (FAT)", "GUID"
    };

    /// `o` : jusqu'à 16 octets depuis l'offset du curseur, dont `n` valides (moins s'il arrive en fin de fichier).
    public static string[] Valeurs(byte[] o, int n, bool grandBoutiste)
    {
        var fr = Format.Fr;
        var t = new string[Noms.Length];
        string Vide = "—";
        // z spans only the valid bytes, so a BinaryPrimitives read on it would throw if too short;
        // every read is therefore behind an n check.
        var z = o.AsSpan(0, n);
        bool le = !grandBoutiste;

        // For example, 0xA5 gives "10100101", shown as "1010 0101".
        t[0] = n >= 1 ? Convert.ToString(o[0], 2).PadLeft(8, '0').Insert(4, " ") : Vide;
        t[1] = n >= 1 ? o[0].ToString(fr) : Vide;
        t[2] = n >= 1 ? ((sbyte)o[0]).ToString(fr) : Vide;
        t[3] = n >= 2 ? (le ? BinaryPrimitives.ReadUInt16LittleEndian(z) : BinaryPrimitives.ReadUInt16BigEndian(z)).ToString("N0", fr) : Vide;
        t[4] = n >= 2 ? (le ? BinaryPrimitives.ReadInt16LittleEndian(z) : BinaryPrimitives.ReadInt16BigEndian(z)).ToString("N0", fr) : Vide;
        // u32 is 0 when fewer than four bytes exist, but every use of it is guarded by the same n
        // >= 4 test.
        uint u32 = n >= 4 ? (le ? BinaryPrimitives.ReadUInt32LittleEndian(z) : BinaryPrimitives.ReadUInt32BigEndian(z)) : 0;
        t[5] = n >= 4 ? u32.ToString("N0", fr) : Vide;
        // The cast reinterprets the bits, so 0xFFFFFFFF shows as -1.
        t[6] = n >= 4 ? ((int)u32).ToString("N0", fr) : Vide;
        ulong u64 = n >= 8 ? (le ? BinaryPrimitives.ReadUInt64LittleEndian(z) : BinaryPrimitives.ReadUInt64BigEndian(z)) : 0;
        t[7] = n >= 8 ? u64.ToString("N0", fr) : Vide;
        t[8] = n >= 8 ? ((long)u64).ToString("N0", fr) : Vide;
        // The same 32 bits are reinterpreted as a float: 0x3F800000 gives 1.
        t[9] = n >= 4 ? BitConverter.Int32BitsToSingle((int)u32).ToString("G7", fr) : Vide;
        t[10] = n >= 8 ? BitConverter.Int64BitsToDouble((long)u64).ToString("G15", fr) : Vide;

        // Only the first byte is decoded, since this code page maps one byte to one character.
        t[11] = n >= 1 ? Car(ansi.GetString(o, 0, 1)) : Vide;
        t[12] = n >= 1 ? Utf8(o, n) : Vide;
        // One 16-bit code unit is shown as a char, so a character outside the BMP appears only as
        // its surrogate half.
        t[13] = n >= 2 ? Car(((char)(le ? BinaryPrimitives.ReadUInt16LittleEndian(z) : BinaryPrimitives.ReadUInt16BigEndian(z))).ToString()) : Vide;
        // Seconds since 1970 read as unsigned, so the largest value lands in 2106.
        t[14] = n >= 4 ? Date(() => DateTimeOffset.FromUnixTimeSeconds(u32).UtcDateTime) : Vide;
        // FILETIME counts 100-ns ticks since 1601; out-of-range values throw and Date turns that
        // into a message.
        t[15] = n >= 8 ? Date(() => DateTime.FromFileTimeUtc((long)u64)) : Vide;
        t[16] = n >= 4 ? DateDos(u32) : Vide;
        // The Guid constructor reads its first three fields little-endian whatever grandBoutiste
        // says.
        t[17] = n >= 16 ? new Guid(z[..16]).ToString().ToUpperInvariant() : Vide;
        return t;
    }

    private static readonly Encoding ansi;
    /// <summary>
    /// ansi is set once here; on .NET Core code page 1252 is only available after registering the
    /// provider, and Latin1 is used if that fails.
    /// </summary>
    static Inspecteur()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ansi = Encoding.GetEncoding(1252);
        }
        catch { ansi = Encoding.Latin1; }
    }

    /// Un caractère de contrôle se montre sous la forme « (contrôle N) ».
    private static string Car(string c) => c.Length == 1 && char.IsControl(c[0]) ? $"(contrôle {(int)c[0]})" : c;

    /// Caractère UTF-8 à partir de l'octet courant (1 à 4 octets), décodé sur les octets disponibles seulement.
    private static string Utf8(byte[] o, int n)
    {
        // Lead-byte classes: 0xxxxxxx is 1 byte, 110xxxxx is 2, 1110xxxx is 3, 11110xxx is 4; a
        // continuation byte gives 0. For example, 0xC3 gives 2.
        int taille = o[0] < 0x80 ? 1 : (o[0] & 0xE0) == 0xC0 ? 2 : (o[0] & 0xF0) == 0xE0 ? 3 : (o[0] & 0xF8) == 0xF0 ? 4 : 0;
        if (taille == 0 || taille > n) return "(pas un début de caractère)";
        try
        {
            // throwOnInvalid is true, so bad continuation bytes raise an exception and show
            // "(invalide)"; C3 A9 gives "é  (U+00E9, 2 octets)".
            var s = new UTF8Encoding(false, true).GetString(o, 0, taille);
            return $"{Car(s)}  (U+{char.ConvertToUtf32(s, 0):X4}, {taille} octet{(taille > 1 ? "s" : "")})";
        }
        catch { return "(invalide)"; }
    }

    /// Date Unix/FILETIME : seulement si plausible (1971…2200), sinon « pas une date ».
    private static string Date(Func<DateTime> f)
    {
        try
        {
            var d = f();
            // The year is checked on the UTC value before conversion to local time.
            if (d.Year is < 1971 or > 2200) return "(pas une date plausible)";
            return d.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", Format.Fr);
        }
        catch { return "(pas une date)"; }
    }

    /// DOS (FAT) : mot de date + mot d'heure, quatre octets.
    private static string DateDos(uint v)
    {
        // The low word is the time and the high word the date, as u32 was read in the chosen byte
        // order.
        uint h = v & 0xFFFF, d = v >> 16;
        // Date word: 7 bits of years since 1980, 4 of month, 5 of day. For example, 0x5A21 gives
        // year 45 + 1980 = 2025, month 1, day 1.
        int an = 1980 + (int)(d >> 9), mois = (int)((d >> 5) & 15), jour = (int)(d & 31);
        // Seconds are stored in 2-second units, so 31 gives 62 and is rejected below.
        int heure = (int)(h >> 11), min = (int)((h >> 5) & 63), sec = (int)(h & 31) * 2;
        if (mois is < 1 or > 12 || jour is < 1 or > 31 || heure > 23 || min > 59 || sec > 59)
            return "(pas une date plausible)";
        return $"{an:0000}-{mois:00}-{jour:00} {heure:00}:{min:00}:{sec:00}";
    }
}
