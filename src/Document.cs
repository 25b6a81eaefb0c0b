using System.IO;

namespace HexaFacile;

/// <summary>
/// Le contenu ouvert : lu à la demande par blocs de 64 Ko gardés en mémoire, avec les octets
/// changés en attente, l'annulation et l'enregistrement. Sûr entre la vue et les tâches de fond.
/// </summary>
public sealed class Document : IDisposable
{
    private const int TailleBloc = 64 * 1024;
    private const int BlocsGardes = 64;

    /// <summary>Un bloc lu ; Illisibles marque ses secteurs qui n'ont pas pu être lus (null : tout est lu).</summary>
    private sealed record Bloc(byte[] Donnees, bool[]? Illisibles);

    private readonly object verrou = new();
    private readonly Dictionary<long, Bloc> cache = new();
    private readonly Queue<long> ordre = new();
    private readonly Dictionary<long, byte> modifs = new();
    // Un pas d'annulation : pour chaque position, l'état d'avant et d'après (-1 : pas de changement en attente).
    private readonly Stack<(long pos, int avant, int apres)[]> annuler = new(), retablir = new();

    public Document(ISource source)
    {
        Source = source;
        Longueur = source.Longueur;
    }

    public ISource Source { get; }
    public long Longueur { get; }
    public int TailleSecteur => Source.TailleSecteur;
    /// <summary>Nombre de secteurs, le dernier même incomplet.</summary>
    public long Secteurs => (Longueur + TailleSecteur - 1) / TailleSecteur;

    /// <summary>Octets changés et pas encore enregistrés, par position.</summary>
    public IReadOnlyDictionary<long, byte> Modifs => modifs;
    public bool Modifie => modifs.Count > 0;
    public bool PeutAnnuler => annuler.Count > 0;
    public bool PeutRetablir => retablir.Count > 0;
    /// <summary>Secteurs illisibles remplacés par des zéros lors de la dernière copie.</summary>
    public long SecteursIllisibles { get; private set; }

    public bool EstModifie(long pos)
    {
        lock (verrou) return modifs.ContainsKey(pos);
    }

    /// <summary>L'octet avec les changements ; -1 hors du contenu, -2 si son secteur est illisible.</summary>
    public int Octet(long pos)
    {
        if (pos < 0 || pos >= Longueur) return -1;
        lock (verrou) return modifs.TryGetValue(pos, out byte v) ? v : Origine(pos);
    }

    /// <summary>Un pas d'annulation par appel ; remettre la valeur d'origine enlève le changement.</summary>
    public void Changer(IEnumerable<(long, byte)> changements)
    {
        lock (verrou)
        {
            var pas = new List<(long, int, int)>();
            foreach (var (pos, valeur) in changements)
            {
                if (pos < 0 || pos >= Longueur) continue;
                int avant = modifs.TryGetValue(pos, out byte b) ? b : -1;
                int apres = Origine(pos) == valeur ? -1 : valeur;
                Poser(pos, apres);
                pas.Add((pos, avant, apres));
            }
            if (pas.Count == 0) return;
            annuler.Push(pas.ToArray());
            retablir.Clear();
        }
    }

    /// <summary>Annule un pas ; rend sa première position, ou -1 s'il n'y a rien à annuler.</summary>
    public long Annuler()
    {
        lock (verrou)
        {
            if (annuler.Count == 0) return -1;
            var pas = annuler.Pop();
            for (int i = pas.Length - 1; i >= 0; i--) Poser(pas[i].pos, pas[i].avant);
            retablir.Push(pas);
            return pas[0].pos;
        }
    }

    public long Retablir()
    {
        lock (verrou)
        {
            if (retablir.Count == 0) return -1;
            var pas = retablir.Pop();
            foreach (var (pos, _, apres) in pas) Poser(pos, apres);
            annuler.Push(pas);
            return pas[0].pos;
        }
    }

    /// <summary>n octets depuis pos, changements compris ; illisibles et au-delà de la fin : 0.</summary>
    public void LirePlage(long pos, byte[] dest, int n)
    {
        lock (verrou)
        {
            int utiles = (int)Math.Clamp(Longueur - pos, 0, n);
            for (int i = 0; i < utiles;)
            {
                long p = pos + i;
                int dans = (int)(p % TailleBloc);
                int k = Math.Min(utiles - i, TailleBloc - dans);
                Array.Copy(Lire(p / TailleBloc).Donnees, dans, dest, i, k);
                i += k;
            }
            Array.Clear(dest, utiles, n - utiles);
            Appliquer(pos, dest.AsSpan(0, utiles));
        }
    }

    /// <summary>Nombre de secteurs différents touchés par les changements en attente.</summary>
    public int SecteursAEcrire()
    {
        lock (verrou) return modifs.Keys.Select(p => p / TailleSecteur).Distinct().Count();
    }

    /// <summary>
    /// Écrit les changements : les octets changés dans un fichier, les secteurs entiers sur un disque.
    /// En cas d'échec, tout reste en attente.
    /// </summary>
    public void Enregistrer()
    {
        lock (verrou)
        {
            var positions = modifs.Keys.Order().ToList();
            int ts = TailleSecteur;
            Source.PreparerEcriture();
            try
            {
                if (Source.EstDisque)
                {
                    var secteur = new byte[ts];
                    foreach (long debut in positions.Select(p => p / ts * ts).Distinct())
                    {
                        Source.Lire(debut, secteur);
                        Appliquer(debut, secteur);
                        Source.Ecrire(debut, secteur);
                    }
                }
                else
                {
                    for (int i = 0, j; i < positions.Count; i = j)
                    {
                        for (j = i + 1; j < positions.Count && positions[j] == positions[j - 1] + 1; j++) { }
                        var suite = new byte[j - i];
                        for (int k = i; k < j; k++) suite[k - i] = modifs[positions[k]];
                        Source.Ecrire(positions[i], suite);
                    }
                }
            }
            finally { Source.FinirEcriture(); }
            modifs.Clear();
            annuler.Clear();
            retablir.Clear();
            Oublier();
        }
    }

    /// <summary>
    /// Écrit une plage, changements compris, dans un nouveau fichier. Les secteurs illisibles
    /// deviennent des zéros et sont comptés dans SecteursIllisibles.
    /// </summary>
    public void Copier(long debut, long longueur, string chemin, IProgress<double>? progres, CancellationToken annulation)
    {
        const int Morceau = 1024 * 1024;
        int ts = TailleSecteur;
        long fin = debut + longueur;
        var tampon = new byte[Morceau];
        SecteursIllisibles = 0;
        progres?.Report(0);
        using var sortie = new FileStream(chemin, FileMode.Create, FileAccess.Write);
        for (long pos = debut / ts * ts; pos < fin; pos += Morceau)
        {
            annulation.ThrowIfCancellationRequested();
            int n = (int)Math.Min(Morceau, fin - pos);
            if (Source.EstDisque) n = (n + ts - 1) / ts * ts;
            bool[]? illisibles = LireSource(pos, tampon, n);
            long de = Math.Max(pos, debut), a = Math.Min(pos + n, fin);
            if (illisibles != null)
                SecteursIllisibles += Enumerable.Range(0, illisibles.Length)
                    .Count(s => illisibles[s] && pos + (s + 1L) * ts > de && pos + (long)s * ts < a);
            var utile = tampon.AsSpan((int)(de - pos), (int)(a - de));
            lock (verrou) Appliquer(de, utile);
            sortie.Write(utile);
            progres?.Report((double)(a - debut) / Math.Max(1, longueur));
        }
        progres?.Report(1);
    }

    /// <summary>Oublie ce qui a été lu ; les changements en attente restent.</summary>
    public void Rafraichir()
    {
        lock (verrou) Oublier();
    }

    public void Dispose() => Source.Dispose();

    private void Oublier()
    {
        cache.Clear();
        ordre.Clear();
    }

    private void Poser(long pos, int valeur)
    {
        if (valeur < 0) modifs.Remove(pos);
        else modifs[pos] = (byte)valeur;
    }

    /// <summary>L'octet tel qu'il est dans la source, ou -2 si son secteur est illisible.</summary>
    private int Origine(long pos)
    {
        var b = Lire(pos / TailleBloc);
        int i = (int)(pos % TailleBloc);
        return b.Illisibles?[i / TailleSecteur] == true ? -2 : b.Donnees[i];
    }

    private void Appliquer(long pos, Span<byte> dest)
    {
        if (modifs.Count == 0) return;
        if (modifs.Count < dest.Length)
        {
            foreach (var (p, v) in modifs)
                if (p >= pos && p < pos + dest.Length) dest[(int)(p - pos)] = v;
        }
        else
        {
            for (int i = 0; i < dest.Length; i++)
                if (modifs.TryGetValue(pos + i, out byte v)) dest[i] = v;
        }
    }

    /// <summary>Le bloc numéro index, lu s'il n'est pas déjà en mémoire.</summary>
    private Bloc Lire(long index)
    {
        if (cache.TryGetValue(index, out var b)) return b;
        long debut = index * TailleBloc;
        int n = (int)Math.Min(TailleBloc, Longueur - debut);
        // Un disque ne se lit que par secteurs entiers.
        if (Source.EstDisque) n = (n + TailleSecteur - 1) / TailleSecteur * TailleSecteur;
        var donnees = new byte[TailleBloc];
        b = new Bloc(donnees, LireSource(debut, donnees, n));
        cache[index] = b;
        ordre.Enqueue(index);
        if (ordre.Count > BlocsGardes) cache.Remove(ordre.Dequeue());
        return b;
    }

    /// <summary>
    /// Lit n octets de la source ; si la lecture échoue, relit secteur par secteur et met à zéro
    /// ceux qui échouent encore. Rend les secteurs illisibles, ou null si tout a été lu.
    /// </summary>
    private bool[]? LireSource(long pos, byte[] dest, int n)
    {
        try
        {
            Source.Lire(pos, dest.AsSpan(0, n));
            return null;
        }
        catch (IOException) { }
        int ts = TailleSecteur;
        var illisibles = new bool[(n + ts - 1) / ts];
        for (int s = 0; s < illisibles.Length; s++)
        {
            var secteur = dest.AsSpan(s * ts, Math.Min(ts, n - s * ts));
            try { Source.Lire(pos + (long)s * ts, secteur); }
            catch (IOException) { illisibles[s] = true; secteur.Clear(); }
        }
        return illisibles;
    }
}
