/*
 * Opens whole physical disks and drive-letter volumes through Win32 handles, reports their size,
 * model and owning disk, and reads or writes raw sectors. Disques.Lister probes the drives and
 * volumes and builds InfoDisque entries; their paths are later given to DisqueSource, which starts
 * with a read-only, unbuffered handle. Writing needs a fixed call order: PreparerEcriture swaps in
 * a read-write handle and locks and dismounts a volume, then Ecrire is called any number of times,
 * then FinirEcriture unlocks and goes back to a read-only handle. Every use of the handle in
 * DisqueSource goes through one lock, so a handle swap never overlaps a read or write. Win holds
 * the native calls and decodes the raw structures they fill.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using static HexaFacile.Win;

namespace HexaFacile;

// ============================================================
// Accès aux disques entiers (Windows) via l'API native.
// Il faut lancer le logiciel en Administrateur pour lire un disque.
// ============================================================
public sealed record InfoDisque(string Chemin, string Nom, string Detail, long Taille, bool EstVolume);

public sealed class DisqueSource : ISource, IDisposable
{
    /// <summary>
    /// Guards h and verrouille. PreparerEcriture and FinirEcriture replace h, so every method that
    /// touches the handle takes this lock first.
    /// </summary>
    private readonly object verrou = new();
    /// <summary>
    /// The current handle. It is read-only after construction and after FinirEcriture, and
    /// read-write between PreparerEcriture and FinirEcriture.
    /// </summary>
    private SafeFileHandle h;
    /// <summary>
    /// Set only when PreparerEcriture has locked a volume, so FinirEcriture knows it must unlock
    /// before reopening.
    /// </summary>
    private bool verrouille;
    public string Nom { get; }
    public string Chemin { get; }
    public long Longueur { get; }
    public int TailleSecteur { get; }
    public bool EstDisque => true;
    public bool EstVolume { get; }

    public DisqueSource(string chemin, string nom)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("L'accès aux disques n'est fait que pour Windows pour l'instant.");
        Chemin = chemin; Nom = nom;
        // Any path without "PhysicalDrive", such as \\.\D:, counts as a volume. This changes how
        // writing is prepared and which message an access error gives.
        EstVolume = !chemin.Contains("PhysicalDrive", StringComparison.OrdinalIgnoreCase);

        h = Ouvrir(chemin, GENERIC_READ, FILE_FLAG_NO_BUFFERING);
        if (h.IsInvalid)
        {
            // The error code is read right after the failed open so nothing later replaces it. The
            // code treats code 5 as refused access.
            int e = Marshal.GetLastWin32Error();
            h.Dispose();
            if (e == 5)
                throw new UnauthorizedAccessException(
                    "Accès refusé : il faut lancer Hexa Facile en administrateur pour lire un disque.");
            throw new IOException(Message(e));
        }
        var (taille, longueur) = Geometrie(h);
        // Geometrie returns (512, 0) when its query fails, and a zero sector size also falls back
        // to 512.
        TailleSecteur = taille > 0 ? taille : 512;
        long l = Win.Longueur(h);
        // The length-info query is preferred. The geometry length is used only when that query
        // gives 0.
        Longueur = l > 0 ? l : longueur;
        // Both sources can report 0, for example for an empty reader. No usable source is built
        // then, and the handle is released.
        if (Longueur <= 0)
        {
            h.Dispose();
            throw new IOException("Impossible de connaître la taille de ce disque (lecteur vide ?).");
        }
    }

    /// <summary>
    /// Reads whole sectors. Both pos and the length must be multiples of TailleSecteur: with
    /// 512-byte sectors, pos 1024 and length 4096 pass, but pos 100 throws. It returns the count
    /// actually read, and only that many bytes of dest are filled.
    /// </summary>
    public unsafe int Lire(long pos, Span<byte> dest)
    {
        // An empty request returns before any memory is allocated or the handle is touched.
        if (dest.Length == 0) return 0;
        if (pos % TailleSecteur != 0 || dest.Length % TailleSecteur != 0)
            throw new ArgumentException("Lecture non alignée sur un secteur.");
        lock (verrou)
        {
            // Unbuffered I/O goes through a 4096-byte-aligned native buffer. The finally releases
            // it even when a seek or read throws.
            void* buf = NativeMemory.AlignedAlloc((UIntPtr)dest.Length, 4096);
            try
            {
                // Method 0 positions from the start of the device, so pos is an absolute byte
                // offset.
                if (!SetFilePointerEx(h, pos, out _, 0))
                    throw new IOException(Message(Marshal.GetLastWin32Error()));
                if (!ReadFile(h, (byte*)buf, dest.Length, out int lus, IntPtr.Zero))
                    throw new IOException(Message(Marshal.GetLastWin32Error()));
                new Span<byte>(buf, lus).CopyTo(dest);
                return lus;
            }
            finally { NativeMemory.AlignedFree(buf); }
        }
    }

    /// <summary>
    /// The read-write handle is opened before the old one is closed. If opening fails, the
    /// read-only handle stays in place and usable. For a volume, the read-only handle is closed
    /// before the lock, since Windows refuses to lock a volume that another handle holds open, and
    /// it is reopened if the lock is refused.
    /// </summary>
    public void PreparerEcriture()
    {
        lock (verrou)
        {
            var nouveau = Ouvrir(Chemin, GENERIC_READ | GENERIC_WRITE, FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH);
            if (nouveau.IsInvalid)
            {
                int e = Marshal.GetLastWin32Error();
                nouveau.Dispose();
                throw new IOException("Impossible d'ouvrir le disque en écriture : " + Message(e));
            }
            if (EstVolume)
            {
                // Les partitions formatées : on verrouille le volume (sauf le lecteur système)
                h.Dispose();
                if (!Controle(nouveau, FSCTL_LOCK_VOLUME))
                {
                    // Locking fails while the volume is in use. The new handle is dropped and the
                    // source reopens read-only and keeps reading as before.
                    nouveau.Dispose();
                    h = Ouvrir(Chemin, GENERIC_READ, FILE_FLAG_NO_BUFFERING);
                    throw new IOException(
                        "Ce lecteur est utilisé (fichiers ouverts, ou c'est le lecteur de Windows). " +
                        "Windows refuse de le verrouiller pour y écrire.");
                }
                // The result of the dismount is ignored; only the lock decides whether writing can
                // start.
                Controle(nouveau, FSCTL_DISMOUNT_VOLUME);
                verrouille = true;
            }
            // The old handle is replaced only once every step has succeeded (a volume's is
            // already closed).
            h.Dispose();
            h = nouveau;
        }
    }

    /// <summary>
    /// Expects PreparerEcriture to have been called, because otherwise h is read-only. It follows
    /// the same sector-alignment rule as Lire.
    /// </summary>
    public unsafe void Ecrire(long pos, ReadOnlySpan<byte> donnees)
    {
        if (pos % TailleSecteur != 0 || donnees.Length % TailleSecteur != 0)
            throw new ArgumentException("Écriture non alignée sur un secteur.");
        lock (verrou)
        {
            void* buf = NativeMemory.AlignedAlloc((UIntPtr)donnees.Length, 4096);
            try
            {
                // The caller's data is copied into the aligned buffer because unbuffered writes
                // need aligned memory.
                donnees.CopyTo(new Span<byte>(buf, donnees.Length));
                if (!SetFilePointerEx(h, pos, out _, 0))
                    throw new IOException(Message(Marshal.GetLastWin32Error()));
                // A write that returns fewer bytes than asked is also treated as a failure.
                if (!WriteFile(h, (byte*)buf, donnees.Length, out int ecrits, IntPtr.Zero) || ecrits != donnees.Length)
                {
                    int e = Marshal.GetLastWin32Error();
                    string msg = Message(e);
                    // On a physical-drive path, code 5 gets an explanatory message. The sector in
                    // the message is pos / TailleSecteur, so pos 1048576 with 512-byte sectors
                    // reports sector 2,048.
                    if (e == 5 && !EstVolume)
                        msg = "Windows bloque l'écriture dans une partition en service. " +
                              "Ouvrez plutôt le lecteur (D:, E:…) qui contient ces secteurs, " +
                              "ou mettez le disque hors connexion dans la Gestion des disques.";
                    throw new IOException($"Écriture refusée au secteur {pos / TailleSecteur:N0} : {msg}");
                }
            }
            finally { NativeMemory.AlignedFree(buf); }
        }
    }

    /// <summary>
    /// Ends a write session: it unlocks the volume only if PreparerEcriture locked it, then reopens
    /// read-only with the same options as the constructor.
    /// </summary>
    public void FinirEcriture()
    {
        lock (verrou)
        {
            if (verrouille) { Controle(h, FSCTL_UNLOCK_VOLUME); verrouille = false; }
            h.Dispose();
            h = Ouvrir(Chemin, GENERIC_READ, FILE_FLAG_NO_BUFFERING);
        }
    }

    public void Dispose()
    {
        // Taken under the lock so a read or write in progress finishes before the handle closes.
        lock (verrou) { h?.Dispose(); }
    }
}

public static class Disques
{
    public static bool EstAdministrateur()
    {
        // Outside Windows, the only check is whether the user name is root.
        if (!OperatingSystem.IsWindows()) return Environment.UserName == "root";
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Relance le logiciel avec les droits Administrateur (passage "UAC"). Retourne false si annulé.</summary>
    public static bool RelancerEnAdministrateur(string arguments)
    {
        try
        {
            // The "runas" verb with shell execution asks Windows for elevation. It starts a new
            // process, and the current one keeps running.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true, Verb = "runas"
            });
            return true;
        }
        catch { return false; } // l'utilisateur a annulé la demande
    }

    /// <summary>Liste les disques internes (PhysicalDrive) et les volumes (D:, E:…).</summary>
    public static List<InfoDisque> Lister()
    {
        var res = new List<InfoDisque>();
        if (!OperatingSystem.IsWindows()) return res;

        // Drive numbers 0 to 63 are probed. A number that fails to open is skipped, so gaps in the
        // numbering are allowed.
        for (int n = 0; n < 64; n++)
        {
            string chemin = $@"\\.\PhysicalDrive{n}";
            // Access 0 asks for no read or write rights; the handle only serves the queries below.
            using var h = Ouvrir(chemin, 0, FILE_FLAG_NO_BUFFERING);
            if (h.IsInvalid) continue;
            var (tailleSecteur, longueur) = Geometrie(h);
            var (marque, iface, amovible) = Modele(h);
            // For example: a size, then " · secteurs de 512 octets", then " · NVMe" when the bus
            // is known.
            string detail = Format.Taille(longueur) + $" · secteurs de {tailleSecteur} octets";
            if (iface != "") detail += " · " + iface;
            if (amovible) detail += " · amovible";
            res.Add(new InfoDisque(chemin, $"Disque {n}" + (marque != "" ? " : " + marque : ""), detail, longueur, false));
        }

        foreach (var lecteur in DriveInfo.GetDrives())
        {
            // For example, "D:\" becomes "D:". Longer names come from folder mount points and are
            // skipped.
            string racine = lecteur.Name.TrimEnd('\\');
            if (racine.Length != 2) continue; // lettre de lecteur seulement (pas les points de montage dossier)
            string chemin = @"\\.\" + racine;
            string nom = racine, detail = "";
            long taille = 0;
            // Reading drive properties can throw; such a drive is still listed, as "pas prêt".
            try
            {
                if (lecteur.IsReady)
                {
                    taille = lecteur.TotalSize;
                    if (!string.IsNullOrWhiteSpace(lecteur.VolumeLabel)) nom += " " + lecteur.VolumeLabel;
                    detail = Format.Taille(taille) + " · " + lecteur.DriveFormat;
                }
                else detail = "pas prêt (vide ?)";
            }
            catch { detail = "pas prêt"; }
            string type = lecteur.DriveType switch
            {
                DriveType.Removable => "amovible",
                DriveType.CDRom => "CD/DVD",
                DriveType.Network => "réseau",
                DriveType.Ram => "mémoire",
                _ => "",
            };
            // Network drives are never added to the list.
            if (lecteur.DriveType != DriveType.Network)
            {
                if (type != "") detail += " · " + type;
                // à quel disque physique appartient cette partition ?
                using (var hv = Ouvrir(chemin, 0, FILE_FLAG_NO_BUFFERING))
                    if (!hv.IsInvalid)
                    {
                        int disque = DisqueDuVolume(hv);
                        if (disque >= 0) detail += $" · sur le disque {disque}";
                    }
                // taille stays 0 when the drive was not ready or its properties threw.
                res.Add(new InfoDisque(chemin, "Lecteur " + nom, detail, taille, true));
            }
        }
        return res;
    }
}

/// <summary>Les API natives Windows utilisées par le lecteur et l'écrivain de disque.</summary>
internal static class Win
{
    public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
    /// <summary>
    /// Both sharing flags let other processes keep the device open while this program holds it.
    /// </summary>
    const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    public const uint FILE_FLAG_NO_BUFFERING = 0x20000000, FILE_FLAG_WRITE_THROUGH = 0x80000000;
    const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;
    const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
    const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
    public const uint FSCTL_LOCK_VOLUME = 0x00090018;
    public const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
    public const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string nom, uint acces, uint partage, nint securite,
        uint creation, uint options, nint modele);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(SafeFileHandle h, uint code,
        void* entree, int tailleEntree, void* sortie, int tailleSortie, out int retour, nint ov);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFilePointerEx(SafeFileHandle h, long distance, out long nouvelle, uint methode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool ReadFile(SafeFileHandle h, byte* tampon, int n, out int lus, nint ov);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool WriteFile(SafeFileHandle h, byte* tampon, int n, out int ecrits, nint ov);

    /// <summary>
    /// Opens an existing device only, never creates one, with read and write sharing. Callers must
    /// check IsInvalid.
    /// </summary>
    public static SafeFileHandle Ouvrir(string chemin, uint acces, uint options = FILE_FLAG_NO_BUFFERING) =>
        CreateFileW(chemin, acces, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, options, 0);

    /// <summary>
    /// For example, Message(5) gives the system text for that code followed by " (code 5)".
    /// </summary>
    public static string Message(int err) => $"{new Win32Exception(err).Message} (code {err})";

    /// <summary>
    /// Sends a control code that takes no input or output buffer and returns only whether it
    /// succeeded.
    /// </summary>
    public static unsafe bool Controle(SafeFileHandle h, uint code)
        => DeviceIoControl(h, code, null, 0, null, 0, out _, 0);

    /// <summary>Taille d'un secteur (de ce qui est lu) et longueur totale, en octets.</summary>
    public static unsafe (int taille, long longueur) Geometrie(SafeFileHandle h)
    {
        // If the query fails, it returns (512, 0), and callers treat a length of 0 as unknown.
        // Otherwise the sector size is the int at byte 20 and the length is the long at byte 24.
        byte* tampon = stackalloc byte[256];
        if (!DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 0, tampon, 256, out _, 0))
            return (512, 0);
        int taille = *(int*)(tampon + 20);
        long longueur = *(long*)(tampon + 24);
        return (taille, longueur);
    }

    public static unsafe long Longueur(SafeFileHandle h)
    {
        // Returns 0 when the query fails, so DisqueSource falls back to the geometry length.
        long l = 0;
        return DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, null, 0, &l, 8, out _, 0) ? l : 0;
    }

    /// <summary>Marque, interface (USB, SATA, NVMe…) et caractère amovible d'un disque physique.</summary>
    public static unsafe (string marque, string iface, bool amovible) Modele(SafeFileHandle h)
    {
        // STORAGE_PROPERTY_QUERY { PropertyId = 0 (StorageDeviceProperty), QueryType = 0 }
        int* entree = stackalloc int[3]; *entree = 0; entree[1] = 0; entree[2] = 0;
        byte* tampon = stackalloc byte[1024];
        // At least 32 bytes are required so that the fixed fields read below, up to byte 31, lie
        // inside the returned data.
        if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, entree, 12, tampon, 1024, out int n, 0) || n < 32)
            return ("", "", false);
        // The int at decalage is the start of a zero-terminated ASCII string. A start of 0, or one
        // at or past n, means the string is absent. Reading stops at a zero byte or at the end of
        // the returned data.
        string Texte(int decalage)
        {
            int debut = *(int*)(tampon + decalage);
            if (debut <= 0 || debut >= n) return "";
            int fin = debut;
            while (fin < n && tampon[fin] != 0) fin++;
            return Encoding.ASCII.GetString(tampon + debut, fin - debut).Trim();
        }
        string marque = (Texte(12) + " " + Texte(16)).Trim(); // fabricant + modèle
        // Bus codes not in the table give an empty string, which Lister leaves out of the detail.
        int bus = *(int*)(tampon + 28);
        string iface = bus switch
        {
            1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 10 => "SAS",
            11 => "SATA", 12 => "carte SD", 13 => "carte MMC", 15 => "virtuel", 17 => "NVMe",
            _ => ""
        };
        // A nonzero byte at 10 marks the disk as removable.
        bool amovible = tampon[10] != 0;
        return (marque, iface, amovible);
    }

    /// <summary>Le disque physique sur lequel est une partition (lettre de lecteur), ou -1.</summary>
    public static unsafe int DisqueDuVolume(SafeFileHandle h)
    {
        byte* tampon = stackalloc byte[256];
        // Returns -1 when the query fails, for example on a device that has no disk extents.
        if (!DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, tampon, 256, out _, 0))
            return -1;
        // The first int is the count of extents. For a volume on several disks, only the first
        // extent's disk is reported.
        if (*(int*)tampon < 1) return -1;
        return *(int*)(tampon + 8); // DiskNumber du premier morceau
    }
}
