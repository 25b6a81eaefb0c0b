/*
 * Keeps one active colour palette and writes it into the application resources under fixed hx.*
 * keys. Controls bound with Lier pick up the new brushes as soon as Appliquer replaces them.
 * Appliquer also sets the light or dark variant and raises Change; Pinceau returns the current
 * brush once and does not follow later changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace HexaFacile;

// ============================================================
// Thème unique : une seule palette visible à la fois.
// Les couleurs passent par des pinceaux fixes (hx.*) que l'on
// remplace à la volée ; les contrôles se lient "en direct".
// ============================================================
public static class Themes
{
    /// <summary>
    /// Stays "bleu" until Appliquer sets it, including when no Application exists yet.
    /// </summary>
    public static string Actuel { get; private set; } = "bleu";
    public static event Action? Change;

    public static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#C4521F"));

    /// <summary>
    /// Pairs of code and name; the codes are the keys of Palettes.
    /// </summary>
    public static readonly (string code, string nom)[] Liste =
    {
        ("bleu", "Bleu nuit"), ("clair", "Clair"), ("sombre", "Sombre"),
    };

    /// <summary>
    /// Order matters: colour i of a palette goes to key i, so each palette needs exactly as many
    /// entries as there are keys here.
    /// </summary>
    private static readonly string[] Cles =
        { "hx.Fond", "hx.Barre", "hx.Colonne", "hx.Vue", "hx.Encre", "hx.Doux",
          "hx.Filet", "hx.Adresse", "hx.Modif", "hx.Selection", "hx.Curseur", "hx.Zero",
          "hx.Texte", "hx.Entete" };

    // [fond, barre, colonne, vue, encre, doux, filet, adresse, modif, sélection, curseur, zéro, texte, entête]
    private static readonly Dictionary<string, string[]> Palettes = new()
    {
        ["bleu"]   = new[] { "#13233A", "#0F1D31", "#172A45", "#102036", "#E8EFF8", "#A9BBD3", "#2A4366", "#7FA7D9", "#FF9A5C", "#2D5C93", "#D9622F", "#5E7594", "#BFE0A6", "#0C192B" },
        ["clair"]  = new[] { "#FFFFFF", "#F4F3EF", "#FAF8F4", "#FFFFFF", "#2A1A12", "#6B5A4E", "#E2D8CC", "#2E5E9E", "#C0392B", "#CFE0F7", "#B8471F", "#B0A79E", "#3E6B2E", "#F4F3EF" },
        ["sombre"] = new[] { "#1F2023", "#18191C", "#232428", "#1B1C1F", "#ECECEC", "#A8A8AE", "#34363B", "#8AB4F8", "#FF8A50", "#3A4A63", "#D9622F", "#5C5D63", "#A8D08D", "#151618" },
    };

    public static void Appliquer(string? code)
    {
        // A null or unknown code falls back to "bleu".
        if (!Palettes.ContainsKey(code ?? "")) code = "bleu";
        Actuel = code!;
        var app = Application.Current;
        // Without a running Application, only Actuel changes.
        if (app == null) return;
        var v = Palettes[code!];
        for (int i = 0; i < Cles.Length; i++)
            app.Resources[Cles[i]] = new SolidColorBrush(Color.Parse(v[i]));
        // Only "clair" uses the light variant; the other palettes use dark.
        app.RequestedThemeVariant = code == "clair" ? ThemeVariant.Light : ThemeVariant.Dark;
        // Raised after all brushes are in place, so handlers see the complete new palette.
        Change?.Invoke();
    }

    /// <summary>Lie une propriété d'un contrôle à un pinceau du thème (mis à jour en direct).</summary>
    public static T Lier<T>(this T c, AvaloniaProperty propriete, string cle) where T : Control
    {
        // The resource observable emits again whenever the key is replaced, which keeps the
        // property live.
        c.Bind(propriete, c.GetResourceObservable(cle));
        return c;
    }

    /// <summary>
    /// Returns gray when there is no Application, the key is missing, or the value is not a brush.
    /// </summary>
    public static IBrush Pinceau(string cle)
        => Application.Current?.Resources.TryGetValue(cle, out var v) == true && v is IBrush b
            ? b : Brushes.Gray;
}
