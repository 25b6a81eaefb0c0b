using System;
using System.IO;
using System.Text.Json;

namespace HexaFacile;

/// <summary>Préférences gardées dans %APPDATA%\Hexa Facile\reglages.json (modifiables aussi à la main).</summary>
public sealed class Reglages
{
    public string Theme { get; set; } = "bleu";
    public int OctetsParLigne { get; set; } = 16;
    /// <summary>Valeurs de l'inspecteur lues en grand-boutiste plutôt qu'en petit-boutiste.</summary>
    public bool GrandBoutiste { get; set; }
    /// <summary>Dernier dossier utilisé (ouvertures, enregistrements).</summary>
    public string Dossier { get; set; } = "";
    /// <summary>Dernière taille de fenêtre.</summary>
    public double Largeur { get; set; } = 1280;
    public double Hauteur { get; set; } = 820;

    /// <summary>Dossier de données, changeable à l'essai avec HEXA_FACILE_DONNEES.</summary>
    public static string DossierDonnees
    {
        get
        {
            string d = Environment.GetEnvironmentVariable("HEXA_FACILE_DONNEES")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hexa Facile");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    private static string Fichier => Path.Combine(DossierDonnees, "reglages.json");
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static Reglages Charger()
    {
        try
        {
            if (File.Exists(Fichier))
            {
                return JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier), Opt) ?? new Reglages();
            }
        }
        catch { }
        return new Reglages();
    }

    public void Enregistrer()
    {
        try { File.WriteAllText(Fichier, JsonSerializer.Serialize(this, Opt), new System.Text.UTF8Encoding(false)); }
        catch { }
    }
}
