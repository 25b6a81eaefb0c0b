/*
 * Draws a byte document as three aligned columns (offset, hex pairs and one-character text) and
 * turns keyboard, mouse, wheel and scrollbar input into cursor, selection, scroll and edit
 * changes. State is shared by every method: the first visible line (haut), the cursor, the
 * selection anchor, the half-byte being typed (demi) and the active column. After a change,
 * methods recompute scrolling through Visible or MettreBarre, then call InvalidateVisual so Render
 * repaints, and raise Deplace or Modifie. Layout is in character cells measured once from the
 * monospace font, so all positions are multiples of cw and lh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace HexaFacile;

/// <summary>Éditeur principal : une vue hexadécimale d'un document à base d'octets.</summary>
sealed class VueHexa : Control
{
    private readonly Typeface police = new("DejaVu Sans Mono");
    private const double Taille = 14;
    /// <summary>
    /// Cell width and line height in pixels, set by Mesurer before any layout or drawing uses them.
    /// </summary>
    private double cw, lh;
    private const double Marge = 12;
    /// <summary>
    /// Holds 0 or 1; 1 means the high digit of the current byte has been typed and the next hex
    /// digit sets the low one.
    /// </summary>
    private int demi;           // Quel chiffre du couple est saisi.
    private long haut;          // Première ligne visible.
    /// <summary>
    /// glisse is true from a left-button press until release, and drives drag selection; majBarre
    /// is raised while MettreBarre writes to the scrollbar.
    /// </summary>
    private bool glisse, majBarre;
    /// <summary>
    /// Whole lines that fit under the header, never below 1; for example, a height of 400 with lh
    /// 20 and Haut0 26 gives 18.
    /// </summary>
    public int LignesVisibles => Math.Max(1, (int)((Bounds.Height - Haut0) / lh));

    public Document? Doc { get; private set; }
    public int ParLigne { get; private set; } = 16;
    public bool LectureSeule { get; set; }
    /// <summary>Trait aux limites de secteur de disque (512, 1024…).</summary>
    public bool LignesSecteurs { get; set; } = true;
    public long Curseur { get; private set; }
    /// <summary>Ancre de la sélection ; -1 s'il n'y en a pas.</summary>
    public long Ancre { get; private set; } = -1;
    /// <summary>La saisie se fait dans la colonne texte plutôt que dans la colonne hexa.</summary>
    public bool ZoneTexte { get; private set; }
    public ScrollBar? Barre { get; set; }

    /// <summary>
    /// Deplace follows cursor, selection or document changes, Modifie follows typed edits, and
    /// EcritureRefusee fires when read-only mode blocks a keystroke.
    /// </summary>
    public event Action? Deplace;
    public event Action? Modifie;
    public event Action? EcritureRefusee;

    public VueHexa()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Arrow);
        // Must run before the first measure or render, since cw and lh start at zero.
        Mesurer();
        // A theme change only alters brushes, so a repaint is enough.
        Themes.Change += InvalidateVisual;
    }

    private void Mesurer()
    {
        // Ten digits are measured and divided by ten to average the cell width; three pixels of
        // line spacing are added to the glyph height.
        var f = new FormattedText("0000000000", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, police, Taille, Brushes.White);
        cw = f.Width / 10;
        lh = Math.Ceiling(f.Height + 3);
    }

    public void Ouvrir(Document doc)
    {
        // Everything tied to the previous document is reset so the cursor and scroll can't point
        // past the new length.
        Doc = doc; Curseur = 0; Ancre = -1; demi = 0; haut = 0; ZoneTexte = false;
        MettreBarre(); InvalidateVisual(); Deplace?.Invoke();
    }

    // === Mesure ==========================================================

    /// <summary>Chiffres de l'adresse affichée, 8 au minimum.</summary>
    private int Chiffres => Doc == null ? 8
        : Math.Max(8, (64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)Math.Max(1, Doc.Longueur - 1)) + 3) / 4);

    /// <summary>Position de cet octet dans la colonne hexa, en cellules : trois par octet,
    /// plus une cellule d'écart entre chaque groupe de 8.</summary>
    private int Col(int i) => i * 3 + i / 8;

    /// <summary>
    /// The offset text ends at Marge + Chiffres cells, leaving a three-cell gap before the hex
    /// column; with 16 per line, Col(15) is 46, so the text column starts 50 cells after XHexa.
    /// </summary>
    private double XHexa => Marge + (Chiffres + 3) * cw;
    private double XTexte => XHexa + (Col(ParLigne - 1) + 4) * cw;
    private double Haut0 => lh + 6;

    /// <summary>Largeur idéale bornée par la place disponible ; hauteur nominale de 100.</summary>
    protected override Size MeasureOverride(Size disponible)
        => new(Math.Min(disponible.Width, LargeurIdeale), 100);

    /// <summary>Largeur nécessaire pour afficher <see cref="ParLigne"/> octets par ligne.</summary>
    public double LargeurIdeale => XTexte + ParLigne * cw + Marge + 4;

    /// <summary>
    /// A new height changes LignesVisibles, so the scroll range and haut must be recomputed.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e) { base.OnSizeChanged(e); MettreBarre(); }

    /// <summary>Change le nombre d'octets par ligne en gardant le curseur visible.</summary>
    public void ChangerParLigne(int n)
    {
        // haut is put on the cursor's line first, because the old value counts lines of the old
        // width; Visible then reclamps it.
        ParLigne = n; haut = Curseur / ParLigne; MettreBarre(); Visible(); InvalidateVisual();
    }

    /// <summary>
    /// Rounds up so that a partial last line counts; an empty document still reports one line.
    /// </summary>
    private long TotalLignes => Doc == null ? 0 : Math.Max(1, (Doc.Longueur + ParLigne - 1) / ParLigne);

    private void MettreBarre()
    {
        if (Barre == null) return;
        // DepuisBarre ignores calls while majBarre is set, so value changes raised by these
        // assignments don't write back into haut.
        majBarre = true;
        long max = Math.Max(0, TotalLignes - LignesVisibles);
        // Keeps the view from scrolling past the point where the last line sits at the bottom.
        if (haut > max) haut = max;
        Barre.Minimum = 0; Barre.Maximum = max;
        Barre.ViewportSize = LignesVisibles; Barre.LargeChange = LignesVisibles; Barre.SmallChange = 1;
        Barre.Value = haut;
        majBarre = false;
    }

    /// <summary>Ascenseur tiré à la souris.</summary>
    public void DepuisBarre(double v)
    {
        // Rounds the scrollbar's fractional value to a whole first line.
        if (majBarre || Doc == null) return;
        haut = (long)Math.Round(v); InvalidateVisual();
    }

    public long SelDebut => Ancre >= 0 ? Math.Min(Ancre, Curseur) : Curseur;
    public long SelFin => Ancre >= 0 ? Math.Max(Ancre, Curseur) : Curseur;
    /// <summary>
    /// An anchor equal to the cursor is not a selection, so a plain click selects nothing.
    /// </summary>
    public bool ASelection => Ancre >= 0 && Ancre != Curseur;
    /// <summary>
    /// Both ends count; an anchor of 0x10 with the cursor at 0x13 gives 4 bytes.
    /// </summary>
    public long SelLongueur => ASelection ? SelFin - SelDebut + 1 : 0;

    // === Dessin ==========================================================

    public override void Render(DrawingContext ctx)
    {
        IBrush fond = Themes.Pinceau("hx.Vue");
        ctx.FillRectangle(fond, new Rect(Bounds.Size));
        if (Doc == null) return;
        IBrush
            encre = Themes.Pinceau("hx.Encre"),
            doux = Themes.Pinceau("hx.Doux"), adr = Themes.Pinceau("hx.Adresse"),
            modif = Themes.Pinceau("hx.Modif"), selB = Themes.Pinceau("hx.Selection"),
            crB = Themes.Pinceau("hx.Curseur"), zero = Themes.Pinceau("hx.Zero"),
            texte = Themes.Pinceau("hx.Texte");
        var filet = new Pen(Themes.Pinceau("hx.Filet"), 1);

        // Bandeau des numéros de colonne.
        ctx.FillRectangle(Themes.Pinceau("hx.Entete"), new Rect(0, 0, Bounds.Width, lh + 2));
        // Same width as the per-line hex buffers, so each header label sits above its column.
        var tCols = new char[Col(ParLigne - 1) + 2];
        Array.Fill(tCols, ' ');
        for (int i = 0; i < ParLigne; i++)
        {
            string c = i.ToString("X2");
            tCols[Col(i)] = c[0]; tCols[Col(i) + 1] = c[1];
        }
        Dessiner(ctx, new string(tCols), XHexa, 1, doux);
        Dessiner(ctx, ZoneTexte ? "Texte ◂" : "Texte", XTexte, 1, doux);
        Dessiner(ctx, Doc.Source.EstDisque ? "Adresse" : "Position", Marge, 1, doux);
        // Separators are drawn in the middle of the three-cell gaps that come before the hex and
        // text columns.
        ctx.DrawLine(filet, new Point(XHexa - cw * 1.5, 0), new Point(XHexa - cw * 1.5, Bounds.Height));
        ctx.DrawLine(filet, new Point(XTexte - cw * 1.5, 0), new Point(XTexte - cw * 1.5, Bounds.Height));

        int largeurHexa = Col(ParLigne - 1) + 2;
        // Each line is split into three strings per column: normal, zero or unreadable, and
        // modified. Every character goes into exactly one of them, so the three draws overlap
        // without colliding.
        var bh = new char[largeurHexa];      // Caractères d'une ligne, remplis en place.
        var bhZero = new char[largeurHexa];
        var bhMod = new char[largeurHexa];
        var bt = new char[ParLigne];
        var btZero = new char[ParLigne];
        var btMod = new char[ParLigne];
        long selD = SelDebut, selF = SelFin;
        bool selOui = ASelection;
        int tailleSecteur = Doc.TailleSecteur;

        // One extra line covers the partly visible row at the bottom.
        for (int ligne = 0; ligne < LignesVisibles + 1; ligne++)
        {
            long depart = (haut + ligne) * ParLigne;
            if (depart >= Doc.Longueur) break;
            double y = Haut0 + ligne * lh;

            // Début de secteur : trait discret au-dessus de la ligne.
            if (LignesSecteurs && depart > 0 && depart % tailleSecteur < ParLigne && depart % tailleSecteur == 0)
                ctx.DrawLine(filet, new Point(0, y - 0.5), new Point(Bounds.Width, y - 0.5));

            // The offset is padded with zeros to the width from Chiffres.
            Dessiner(ctx, depart.ToString("X" + Chiffres), Marge, y, adr);

            Array.Fill(bh, ' ');
            Array.Fill(bhZero, ' ');
            Array.Fill(bhMod, ' ');
            Array.Fill(bt, ' ');
            Array.Fill(btZero, ' ');
            Array.Fill(btMod, ' ');

            for (int col = 0; col < ParLigne; col++)
            {
                long pos = depart + col;
                if (pos >= Doc.Longueur) break;
                int o = Doc.Octet(pos);
                bool estModifie = Doc.EstModifie(pos);
                double xh = XHexa + Col(col) * cw, xt = XTexte + col * cw;

                // Sélection.
                if (selOui && pos >= selD && pos <= selF)
                {
                    // The band extends to the next byte only while the selection continues on the
                    // same line; the last selected byte and the end of a line get a 2.5-cell box.
                    bool suite = col < ParLigne - 1 && pos < selF;
                    // On déborde sur l'espace de séparation entre deux octets quand la
                    // sélection continue, pour faire un ruban continu.
                    ctx.FillRectangle(selB, new Rect(xh - cw * 0.25, y, (suite ? Col(col + 1) - Col(col) : 2.5) * cw, lh));
                    ctx.FillRectangle(selB, new Rect(xt, y, cw, lh));
                }
                // Curseur : plein dans la zone active, simple contour dans l'autre.
                if (pos == Curseur)
                {
                    // The cursor colour is reused at 45% opacity, so the hex digits stay readable
                    // under the fill.
                    var fond2 = new SolidColorBrush(((ISolidColorBrush)crB).Color, 0.45);
                    var contour = new Pen(crB, 1.5);
                    if (!ZoneTexte)
                    {
                        // With demi 0 the fill covers the first digit (1.5 cells from xh−0.25cw);
                        // with demi 1 it starts one cell later and is 1 cell wide, over the second
                        // digit.
                        ctx.FillRectangle(fond2, new Rect(xh - cw * 0.25 + demi * cw, y, cw * 1.5 - demi * cw * 0.5, lh));
                        ctx.DrawRectangle(contour, new Rect(xt, y + 1, cw, lh - 2));
                    }
                    else
                    {
                        ctx.FillRectangle(fond2, new Rect(xt, y, cw, lh));
                        ctx.DrawRectangle(contour, new Rect(xh - cw * 0.25, y + 1, cw * 2.5, lh - 2));
                    }
                }

                string hz;
                char c;
                // A value of -2 from Octet has no digits to show, so it is drawn as "??" and '?'
                // in the zero colour.
                if (o == -2) { hz = "??"; c = '?'; }
                else
                {
                    hz = o.ToString("X2");
                    // Control codes and the 127–159 range are shown as '.'; other values map
                    // directly to the Latin-1 character with the same code.
                    c = o is >= 32 and < 127 || o >= 160 ? Latin1(o) : '.';
                }
                // Modified bytes take priority; zero and -2 bytes go into the dimmed hex buffer,
                // everything else into the normal one.
                var (bd, bz, bm) = estModifie ? (bhMod, btZero, btMod) : o == 0 || o == -2 ? (bhZero, btZero, btMod) : (bh, btZero, btMod);
                bd[Col(col)] = hz[0]; bd[Col(col) + 1] = hz[1];
                // Un point qui remplace un octet non affichable prend la couleur des zéros ;
                // un véritable octet 2E reste dans la couleur normale.
                if (estModifie) bm[col] = c;
                else if (c == '.' && o != 0x2E || o == -2) bz[col] = c;
                else bt[col] = c;
            }
            // Empty or all-space buffers are skipped by Dessiner, so most lines use only two or
            // three text layouts.
            Dessiner(ctx, new string(bh), XHexa, y, encre);
            Dessiner(ctx, new string(bhZero), XHexa, y, zero);
            Dessiner(ctx, new string(bhMod), XHexa, y, modif);
            Dessiner(ctx, new string(bt), XTexte, y, texte);
            Dessiner(ctx, new string(btZero), XTexte, y, zero);
            Dessiner(ctx, new string(btMod), XTexte, y, modif);
        }
    }

    /// <summary>
    /// Byte values 0–255 equal their Latin-1 code points, so a plain cast is enough.
    /// </summary>
    private static char Latin1(int v) => (char)v;

    /// <summary>FormattedText coûte cher : on n'en crée un que pour du texte non vide.</summary>
    private void Dessiner(DrawingContext ctx, string t, double x, double y, IBrush b)
    {
        if (string.IsNullOrWhiteSpace(t)) return;
        ctx.DrawText(new FormattedText(t, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, police, Taille, b), new Point(x, y + 1));
    }

    // === Clavier et souris ==============================================

    public void Aller(long pos, bool etendre = false, bool enHaut = false)
    {
        if (Doc == null) return;
        // The target is clamped to the last byte, and to 0 for an empty document, so callers can
        // pass offsets out of range.
        pos = Math.Clamp(pos, 0, Math.Max(0, Doc.Longueur - 1));
        // When extending, an existing anchor is kept; otherwise the old cursor becomes the anchor.
        if (etendre) { if (Ancre < 0) Ancre = Curseur; }
        else Ancre = -1;
        Curseur = pos;
        // Any move starts a fresh byte, so a half-typed digit pair is dropped.
        demi = 0;
        // enHaut : la ligne de la position passe en haut de la vue.
        if (enHaut) { haut = pos / ParLigne; MettreBarre(); } else Visible();
        InvalidateVisual();
        Deplace?.Invoke();
    }
    public void Selectionner(long debut, long fin)
    {
        if (Doc == null) return;
        // Unlike Aller, the anchor is always set, and it may lie after the cursor. As in Aller,
        // both are clamped to 0 for an empty document.
        Ancre = Math.Clamp(debut, 0, Math.Max(0, Doc.Longueur - 1));
        Curseur = Math.Clamp(fin, 0, Math.Max(0, Doc.Longueur - 1));
        demi = 0;
        Visible(); InvalidateVisual(); Deplace?.Invoke();
    }
    private void Visible()
    {
        long lig = Curseur / ParLigne;
        if (lig < haut) haut = lig;
        else if (lig >= haut + LignesVisibles) haut = lig - LignesVisibles + 1;
        MettreBarre();
    }

    public void Redessiner() => InvalidateVisual();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (Doc == null) { base.OnKeyDown(e); return; }
        bool etendre = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        bool ctl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        // One page is the number of visible lines times bytes per line, for example 30 × 16 = 480
        // bytes.
        long pg = (long)LignesVisibles * ParLigne;
        switch (e.Key)
        {
            case Key.Left:
                // Les deux chiffres d'un même octet : Left revient sur le 1er du couple
                // au lieu de sauter d'un octet.
                if (!ZoneTexte && demi == 1 && !etendre) { demi = 0; InvalidateVisual(); }
                else Aller(Curseur - 1, etendre); break;
            case Key.Right: Aller(Curseur + 1, etendre); break;
            case Key.Up: Aller(Curseur - ParLigne, etendre); break;
            case Key.Down: Aller(Curseur + ParLigne, etendre); break;
            // Ctrl+PageUp/PageDown sont laissés au parent.
            case Key.PageUp: if (ctl) { base.OnKeyDown(e); return; } haut = Math.Max(0, haut - LignesVisibles); Aller(Curseur - pg, etendre); break;
            case Key.PageDown: if (ctl) { base.OnKeyDown(e); return; } haut = Math.Min(Math.Max(0, TotalLignes - LignesVisibles), haut + LignesVisibles); Aller(Curseur + pg, etendre); break;
            // Rounding down to a multiple of ParLigne gives the line start; cursor 0x47 with 16
            // per line goes to 0x40, and End goes to 0x4F, or to the last byte.
            case Key.Home: Aller(ctl ? 0 : Curseur / ParLigne * ParLigne, etendre); break;
            case Key.End: Aller(ctl ? Doc.Longueur - 1 : Math.Min(Doc.Longueur - 1, Curseur / ParLigne * ParLigne + ParLigne - 1), etendre); break;
            // Switching column also drops a half-typed byte.
            case Key.Tab: ZoneTexte = !ZoneTexte; demi = 0; InvalidateVisual(); break;
            // Without a selection, Escape is passed on to the parent.
            case Key.Escape: if (Ancre < 0) { base.OnKeyDown(e); return; } Ancre = -1; InvalidateVisual(); Deplace?.Invoke(); break;
            default: base.OnKeyDown(e); return;
        }
        e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        // Each character of the incoming text is handled in turn, so pasted or composed text is
        // applied character by character.
        base.OnTextInput(e);
        if (Doc == null || string.IsNullOrEmpty(e.Text)) return;
        string t = e.Text;
        for (int k = 0; k < t.Length; k++)
        {
            char c = t[k];
            if (!ZoneTexte)
            {
                // Hexa : seuls les chiffres hexadécimaux sont acceptés ; deux frappes font
                // un octet (d'abord les 4 bits de poids fort), le curseur avance après le 2e.
                if (Uri.IsHexDigit(c))
                {
                    if (LectureSeule) { EcritureRefusee?.Invoke(); return; }
                    // A -2 value counts as 0 here, so typing replaces it with a defined byte.
                    int o = Math.Max(0, Doc.Octet(Curseur));
                    int v = Convert.ToInt32(c.ToString(), 16);
                    // The high digit is typed first; for example, 0x3A with 'F' becomes 0xFA, then
                    // '1' makes 0xF1 and moves to the next byte unless this is the last one.
                    o = demi == 0 ? (o & 0x0F) | (v << 4) : (o & 0xF0) | v;
                    Doc.Changer([(Curseur, (byte)o)]);
                    Ancre = -1;
                    if (demi == 0) demi = 1;
                    else if (Curseur < Doc.Longueur - 1) { Curseur++; demi = 0; Visible(); }
                }
            }
            else if (!char.IsControl(c))
            {
                if (LectureSeule) { EcritureRefusee?.Invoke(); return; }
                // Identité pour tout ce qui tient en un octet (caractères ASCII et le
                // bloc latin-1 supplémentaire) ; au-delà, le caractère est encodé :
                // le tableau serait autrement tronqué à un seul octet. Une paire de substitution
                // (hors du plan de base) est encodée en entier.
                byte[] octets = c <= 0xFF ? new[] { (byte)c }
                    : System.Text.Encoding.UTF8.GetBytes(char.IsSurrogatePair(t, k) ? t.Substring(k++, 2) : c.ToString());
                Doc.Changer(octets.Select((b, i) => (Curseur + i, b)));
                Ancre = -1;
                // The cursor moves past the written bytes but is clamped to the last byte.
                Curseur = Math.Min(Doc.Longueur - 1, Curseur + octets.Length);
                Visible();
            }
        }
        e.Handled = true;
        InvalidateVisual(); Modifie?.Invoke(); Deplace?.Invoke();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        // Focus is taken on any button, but only the left button places the cursor.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var cible = Toucher(e.GetPosition(this));
        if (cible == null) return;
        bool maj = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        ZoneTexte = cible.Value.zoneTexte;
        // Aller clears or extends the anchor and resets demi, so the anchor and the clicked digit
        // are set afterwards.
        Aller(cible.Value.pos, maj);
        // Without Shift, the click point becomes the anchor so a drag selects from there.
        if (!maj) Ancre = cible.Value.pos;
        demi = cible.Value.demi;
        glisse = true;
        // Capture keeps move events coming while the pointer is outside the control, which makes
        // auto-scroll work.
        e.Pointer.Capture(this);
        InvalidateVisual(); e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!glisse) return;
        var p = e.GetPosition(this);
        // Dragging above the header or below the bottom scrolls one line for each move event.
        if (p.Y < Haut0 && haut > 0) haut--;
        else if (p.Y > Bounds.Height && haut < TotalLignes - LignesVisibles) haut++;
        var cible = Toucher(p);
        if (cible == null || cible.Value.pos == Curseur) { MettreBarre(); InvalidateVisual(); return; }
        Curseur = cible.Value.pos; demi = 0;
        MettreBarre();
        InvalidateVisual(); Deplace?.Invoke();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        glisse = false;
        e.Pointer.Capture(null);
        // Une simple pression sans déplacement n'est pas une sélection.
        if (Ancre == Curseur) { Ancre = -1; Deplace?.Invoke(); }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (Doc == null) return;
        long max = Math.Max(0, TotalLignes - LignesVisibles);
        // Each wheel unit scrolls three lines; positive Delta.Y scrolls toward the start.
        haut = Math.Clamp(haut - (long)Math.Round(e.Delta.Y * 3), 0, max);
        MettreBarre(); InvalidateVisual(); e.Handled = true;
    }

    /// <summary>Position d'octet d'un point écran, dans le panneau hexa ou texte.</summary>
    private (long pos, bool zoneTexte, int demi)? Toucher(Point p)
    {
        if (Doc == null) return null;
        long ligne = haut + (long)Math.Floor((p.Y - Haut0) / lh);
        // Points on the header map to the first visible line.
        if (p.Y < Haut0) ligne = haut;
        ligne = Math.Clamp(ligne, 0, TotalLignes - 1);
        long debut = ligne * ParLigne;
        // The text column's hit area starts one cell early so that the gap before it counts as
        // text.
        if (p.X >= XTexte - cw)
        {
            int c = Math.Clamp((int)((p.X - XTexte) / cw), 0, ParLigne - 1);
            return (Math.Min(debut + c, Doc.Longueur - 1), true, 0);
        }
        double rel = (p.X - XHexa) / cw;
        int colonne = 0;
        // Keeps the last column whose start, less half a cell, is at or left of the point; for
        // example, rel 25.2 picks column 8 (Col 25), and rel 26.1 gives demi 1.
        for (int i = 0; i < ParLigne; i++)
            if (rel >= Col(i) - 0.5) colonne = i;
        int d = rel - Col(colonne) >= 1 ? 1 : 0;   // Deuxième chiffre du couple.
        return (Math.Min(debut + colonne, Doc.Longueur - 1), false, d);
    }
}
