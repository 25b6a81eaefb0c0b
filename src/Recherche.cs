/*
 * Finds a byte pattern in a Document without loading it whole. Chercher reads 4 MiB chunks through
 * LirePlage, each overlapping the next by m-1 bytes so a match across a boundary is not lost, and
 * searches forward or backward. It returns the absolute offset or -1, checks cancellation and
 * reports progress once per chunk. Case folding lowers ASCII A–Z only.
 */
namespace HexaFacile;

/// Recherche de motifs octets ou texte dans le document, par morceaux (gros fichiers).
public static class Recherche
{
    private const int Morceau = 4 * 1024 * 1024;

    /// Offset de la première (ou dernière) occurrence du motif à partir de `depart` (compris).
    /// `progres` reçoit une valeur entre 0 et 1.
    public static long Chercher(Document d, byte[] motif, bool ignorerCasse, long depart,
        bool versLArriere, IProgress<double>? progres, CancellationToken annulation)
    {
        int m = motif.Length;
        if (m == 0 || d.Longueur < m) return -1;
        // The pattern is folded once here, so Egal only folds the document bytes.
        byte[] cible = ignorerCasse ? motif.Select(Minuscule).ToArray() : motif;
        long total = d.Longueur;
        // The largest read is Morceau + m - 1 bytes, which fits this buffer.
        var buf = new byte[Morceau + m];

        if (!versLArriere)
        {
            for (long deb = Math.Max(0, depart); deb <= total - m; deb += Morceau)
            {
                annulation.ThrowIfCancellationRequested();
                // The window extends m-1 bytes past the chunk so a match starting at its last byte
                // is complete; with m = 4 that is 4 194 307 bytes.
                int n = (int)Math.Min(Morceau + m - 1, total - deb);
                d.LirePlage(deb, buf, n);
                int rel = Trouver(buf.AsSpan(0, n), cible, ignorerCasse, false);
                if (rel >= 0) return deb + rel;
                progres?.Report((double)(deb + n - Math.Max(0, depart)) / Math.Max(1, total - depart));
            }
        }
        else
        {
            // recherche en arrière : la dernière occurrence strictement avant `depart`
            long limite = Math.Min(depart, total - m + 1);
            for (long fin = limite; fin > 0;)
            {
                annulation.ThrowIfCancellationRequested();
                long deb = Math.Max(0, fin - Morceau);
                // As going forward, m-1 extra bytes let a match starting just before fin be seen
                // whole.
                int n = (int)Math.Min(fin - deb + m - 1, total - deb);
                d.LirePlage(deb, buf, n);
                int rel = Trouver(buf.AsSpan(0, n), cible, ignorerCasse, true);
                // A match at or after fin belongs to the later window, which was already searched
                // or lies past depart, so it is rejected.
                if (rel >= 0 && deb + rel < fin) return deb + rel;
                fin = deb;
                progres?.Report(1.0 - (double)fin / Math.Max(1, depart));
            }
        }
        return -1;
    }

    /// <summary>
    /// Only ASCII A–Z are folded; bytes of 0x80 and above are unchanged.
    /// </summary>
    private static byte Minuscule(byte b) => b is >= 0x41 and <= 0x5A ? (byte)(b + 32) : b;

    /// Indexation dans un bloc ; comparaison insensible à la casse si demandée.
    private static int Trouver(ReadOnlySpan<byte> zone, byte[] motif, bool ignorer, bool dernier)
    {
        // Without case folding, the span IndexOf/LastIndexOf searches do the work.
        if (!ignorer) return dernier ? zone.LastIndexOf(motif) : zone.IndexOf(motif);
        int m = motif.Length;
        if (!dernier)
        {
            for (int i = 0; i + m <= zone.Length; i++)
                if (Egal(zone, i, motif)) return i;
        }
        else
        {
            for (int i = zone.Length - m; i >= 0; i--)
                if (Egal(zone, i, motif)) return i;
        }
        return -1;
    }

    private static bool Egal(ReadOnlySpan<byte> zone, int i, byte[] motif)
    {
        for (int k = 0; k < motif.Length; k++)
            if (Minuscule(zone[i + k]) != motif[k]) return false;
        return true;
    }
}
