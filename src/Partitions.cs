/*
 * Describes the partition layout of a Document from its first sectors, read with LirePlage. Lire
 * first requires the 55 AA signature. If sector 0 is a filesystem boot sector, Lire reports that
 * and stops. Otherwise it reads the four MBR entries. A type 0xEE entry switches to GPT: Lire then
 * reads the header at sector 1 and the entry array it points to. The result pairs a description
 * with the list; the list is empty on every failure path.
 */
using System.Buffers.Binary;
using System.Text;

namespace HexaFacile;

/// <summary>
/// Debut and Secteurs are sector counts, taken as stored in the MBR or GPT entries.
/// </summary>
public sealed record Partition(string Nom, string Type, long Debut, long Secteurs);

/// Lecture de la table de partitions : MBR, ou GPT par derrière un MBR protecteur.
public static class Partitions
{
    public static (string Organisation, List<Partition> Liste) Lire(Document d)
    {
        var liste = new List<Partition>();
        int ss = d.TailleSecteur;
        // Two sectors are needed, one for the MBR and one for a possible GPT header; a shorter
        // document gets an empty description.
        if (d.Longueur < ss * 2) return ("", liste);

        var mbr = new byte[ss];
        d.LirePlage(0, mbr, ss);
        if (mbr[510] != 0x55 || mbr[511] != 0xAA)
            return ("Aucune table de partitions (secteur 0 sans signature 55 AA)", liste);
        // A volume boot sector also ends with 55 AA, so it is recognised before its bytes are
        // misread as partition entries.
        var fs = SystemeFichiers(mbr);
        if (fs is not null)
            return ($"Secteur d'amorçage {fs} (pas de table de partitions)", liste);

        bool gpt = false;
        for (int i = 0; i < 4; i++)
        {
            // Each entry is 16 bytes from offset 446: status at +0 (0x80 is active), type at +4,
            // starting LBA at +8, sector count at +12.
            int o = 446 + i * 16;
            byte type = mbr[o + 4];
            if (type == 0) continue;
            // The protective entry itself is never listed; it only marks the disk as GPT.
            if (type == 0xEE) { gpt = true; continue; }
            long debut = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(o + 8));
            long secteurs = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(o + 12));
            liste.Add(new Partition($"Partition {i + 1}" + (mbr[o] == 0x80 ? " (active)" : ""),
                TypeMbr(type), debut, secteurs));
        }
        if (!gpt) return ("MBR (ancien format)", liste);

        // GPT : l'en-tête au secteur 1, puis les entrées
        liste.Clear();
        var hdr = new byte[ss];
        d.LirePlage(ss, hdr, ss);
        if (Encoding.ASCII.GetString(hdr, 0, 8) != "EFI PART")
            return ("GPT annoncé mais en-tête GPT absent au secteur 1", liste);
        // Header fields: LBA of the entry array at 72, entry count at 80, entry size at 84.
        long entrees = BinaryPrimitives.ReadInt64LittleEndian(hdr.AsSpan(72));
        int nombre = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(80));
        int taille = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(84));
        // These bounds cap the entry buffer at 1024 × 4096 bytes and guarantee the 128 bytes the
        // name read below needs.
        if (nombre is <= 0 or > 1024 || taille is < 128 or > 4096)
            return ("GPT (table illisible)", liste);
        var raw = new byte[nombre * taille];
        d.LirePlage(entrees * ss, raw, raw.Length);
        for (int i = 0; i < nombre; i++)
        {
            var e = raw.AsSpan(i * taille, taille);
            // Unused slots have an all-zero type GUID.
            var type = new Guid(e[..16]);
            if (type == Guid.Empty) continue;
            long debut = BinaryPrimitives.ReadInt64LittleEndian(e[32..]);
            long fin = BinaryPrimitives.ReadInt64LittleEndian(e[40..]);
            // The name is UTF-16LE in bytes 56 to 127, which is 36 characters padded with zeros.
            string nom = Encoding.Unicode.GetString(e[56..128]).TrimEnd('\0').Trim();
            // The end LBA is inclusive: start 2048 and end 4095 give 2048 sectors.
            liste.Add(new Partition(nom == "" ? $"Partition {i + 1}" : nom, TypeGpt(type), debut, fin - debut + 1));
        }
        return ("GPT", liste);
    }

    /// Système de fichiers déclaré dans un secteur d'amorçage, ou null.
    public static string? SystemeFichiers(byte[] secteur)
    {
        // 90 bytes covers the furthest field read, the FAT32 label at 82..89.
        if (secteur.Length < 90) return null;
        string nom = Encoding.ASCII.GetString(secteur, 3, 8);
        // The OEM name at offset 3 is 8 ASCII bytes padded with spaces, so the comparison includes
        // the spaces.
        if (nom == "NTFS    ") return "NTFS";
        if (nom == "EXFAT   ") return "exFAT";
        // FAT32 keeps its type label at 82, while FAT12/16 keep theirs at 54.
        if (Encoding.ASCII.GetString(secteur, 82, 8) == "FAT32   ") return "FAT32";
        string lib = Encoding.ASCII.GetString(secteur, 54, 8);
        return lib is "FAT16   " or "FAT12   " or "FAT     " ? lib.Trim() : null;
    }

    /// <summary>
    /// An unlisted type shows in hex, for example "type 2A".
    /// </summary>
    private static string TypeMbr(byte t) => t switch
    {
        0x01 => "FAT12", 0x04 or 0x06 or 0x0E => "FAT16", 0x07 => "NTFS / exFAT",
        0x0B or 0x0C => "FAT32", 0x05 or 0x0F => "étendue", 0x27 => "récupération Windows",
        0x82 => "Linux (échange)", 0x83 => "Linux", 0x8E => "Linux LVM", 0xA5 => "FreeBSD",
        0xAF => "Mac (HFS+)", 0xEF => "système EFI", _ => $"type {t:X2}"
    };

    private static string TypeGpt(Guid g) => g.ToString().ToUpperInvariant() switch
    {
        "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "système EFI",
        "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "réservée Microsoft",
        "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "données Windows",
        "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" => "récupération Windows",
        "5808C8AA-7E8F-42E0-85D2-E1E90434CFB3" => "Windows LDM",
        "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux",
        "0657FD6D-A4AB-43C4-84E5-0933C84B4F4F" => "Linux (échange)",
        "E6D6D379-F507-44C2-A23C-238F2A3DF928" => "Linux LVM",
        "7C3457EF-0000-11AA-AA11-00306543ECAC" => "Mac (APFS)",
        "48465300-0000-11AA-AA11-00306543ECAC" => "Mac (HFS+)",
        "21686148-6449-6E6F-744E-656564454649" => "démarrage BIOS",
        _ => "autre"
    };
}
