using System;
using System.IO;

namespace HexaFacile;

/// <summary>Contenu ouvert : un fichier ou un disque. Lecture et écriture alignées sur le secteur.</summary>
public interface ISource : IDisposable
{
    string Nom { get; }
    /// <summary>Chemin du fichier ; pour un disque "\\.\PhysicalDriveN", pour un lecteur "X:".</summary>
    string Chemin { get; }
    long Longueur { get; }
    int TailleSecteur { get; }
    bool EstDisque { get; }
    bool EstVolume { get; }

    /// <summary>Lit dest (aligné sur le secteur quand c'est un disque), 0 hors-limites.</summary>
    int Lire(long pos, Span<byte> dest);

    // Écriture : ouverte seulement quand on enregistre.
    void PreparerEcriture();
    /// <summary>Écrit data à la position pos ; si c'est un disque, l'appelant aligne déjà sur le secteur.</summary>
    void Ecrire(long pos, ReadOnlySpan<byte> data);
    void FinirEcriture();
}

/// <summary>Un vrai fichier.</summary>
public sealed class FichierSource : ISource
{
    private FileStream? lecture, ecriture;
    private readonly object verrou = new();

    public FichierSource(string chemin)
    {
        Chemin = Path.GetFullPath(chemin);
        lecture = new FileStream(Chemin, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 0);
    }

    public string Nom => Path.GetFileName(Chemin);
    public string Chemin { get; }
    public long Longueur { get { lock (verrou) return lecture!.Length; } }
    public int TailleSecteur => 512;
    public bool EstDisque => false;
    public bool EstVolume => false;

    public int Lire(long pos, Span<byte> dest)
    {
        lock (verrou)
        {
            lecture!.Position = pos;
            int n = 0;
            while (n < dest.Length)
            {
                int r = lecture.Read(dest[n..]);
                if (r <= 0) break;
                n += r;
            }
            return n;
        }
    }

    public void PreparerEcriture()
    {
        lock (verrou)
        {
            ecriture = new FileStream(Chemin, FileMode.Open, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
        }
    }

    public void Ecrire(long pos, ReadOnlySpan<byte> donnees)
    {
        lock (verrou)
        {
            ecriture!.Position = pos;
            ecriture.Write(donnees);
        }
    }

    public void FinirEcriture()
    {
        lock (verrou)
        {
            ecriture?.Flush(true);
            ecriture?.Dispose();
            ecriture = null;
        }
    }

    public void Dispose()
    {
        lock (verrou)
        {
            ecriture?.Dispose();
            lecture?.Dispose();
        }
    }
}
