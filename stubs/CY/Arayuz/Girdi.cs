// Stand-in for the missing CY framework (CY.Arayuz): input fields (Ui.Metin, Sayi, Para, Secim, AramaliSecim,
// Tarih, OnayKutusu) and the field grid Ui.Form.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using static CY.Arayuz.Tema;

namespace CY.Arayuz;

/// <summary>Width of a field in Ui.Form, in twelfths of the row.</summary>
public enum AlanGenisligi { Grid3 = 3, Ceyrek = 3, Grid6 = 6, Yarim = 6, Grid12 = 12 }

/// <summary>An option of a choice field: stored value, shown text, optional icon and a second line.</summary>
public sealed class SecimOgesi(string deger, string metin, string? ikon = null, string? aciklama = null)
{
    public string Deger { get; } = deger;
    public string Metin { get; } = metin;
    public string? Ikon { get; } = ikon;
    public string? Aciklama { get; } = aciklama;
    public override string ToString() => Metin;
}

/// <summary>A labelled input; Degisti is raised when the user changes the value.</summary>
public abstract class GirdiAlani : StackPanel
{
    public event EventHandler? Degisti;

    protected GirdiAlani(string? etiket)
    {
        if (etiket == null) return;
        var t = Ui.Yazi(etiket, true, 12);
        t.Margin = new Thickness(0, 0, 0, 4);
        Children.Add(t);
    }

    protected void Bildir() => Degisti?.Invoke(this, EventArgs.Empty);

    // The input (a text box or an editable drop-down) with a grey hint over it while its text is empty.
    protected static UIElement YerTutuculu(Control kutu, Func<string> metin, string? yerTutucu)
    {
        if (string.IsNullOrEmpty(yerTutucu)) return kutu;
        var ipucu = Ui.Yazi(yerTutucu, true, 13, false, true);
        ipucu.IsHitTestVisible = false;
        ipucu.Margin = new Thickness(8, 0, 8, 0);
        ipucu.VerticalAlignment = VerticalAlignment.Center;
        void Guncelle() => ipucu.Visibility = metin().Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Guncelle()));
        Guncelle();
        return new Grid { Children = { kutu, ipucu } };
    }

    protected static TextBox YeniKutu(string? metin) => new()
    {
        Text = metin ?? "", Padding = new Thickness(6, 5, 6, 5), VerticalContentAlignment = VerticalAlignment.Center,
    };
}

public sealed class MetinAlani : GirdiAlani
{
    public TextBox Kutu { get; }
    public string Deger => Kutu.Text;

    internal MetinAlani(string? etiket, string? deger, string? yerTutucu) : base(etiket)
    {
        Kutu = YeniKutu(deger);
        Kutu.TextChanged += (_, _) => Bildir();
        Children.Add(YerTutuculu(Kutu, () => Kutu.Text, yerTutucu));
    }
}

/// <summary>Number input: basamak decimals (kept fixed while SabitBasamak, trailing zeros dropped
/// otherwise), bounded by minimum / maksimum (no negatives unless eksi), an optional unit after the box.</summary>
public sealed class SayiAlani : GirdiAlani
{
    readonly TextBox kutu;
    readonly int basamak;
    readonly decimal? minimum, maksimum;
    bool sabit = true;

    internal SayiAlani(string? etiket, decimal? deger, int basamak, decimal? minimum, bool eksi, decimal? maksimum, string? sonek) : base(etiket)
    {
        this.basamak = basamak;
        this.minimum = minimum ?? (eksi ? null : 0);
        this.maksimum = maksimum;
        kutu = YeniKutu(Yaz(deger));
        kutu.TextAlignment = TextAlignment.Right;
        kutu.TextChanged += (_, _) => Bildir();
        kutu.LostFocus += (_, _) => kutu.Text = Yaz(Deger);
        var d = new DockPanel();
        if (sonek != null)
        {
            var s = Ui.Yazi(sonek, true);
            s.Margin = new Thickness(6, 0, 0, 0);
            s.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(s, Dock.Right);
            d.Children.Add(s);
        }
        d.Children.Add(kutu);
        Children.Add(d);
    }

    /// <summary>The typed number, rounded and kept within the bounds; null when the box is empty or not a number.</summary>
    public decimal? Deger
    {
        get
        {
            var m = kutu.Text.Trim().Replace(" ", "");
            if (!decimal.TryParse(m, NumberStyles.Number, Kultur, out var d)
                && !decimal.TryParse(m, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return null;
            d = Math.Round(d, basamak, MidpointRounding.AwayFromZero);
            if (minimum is { } en && d < en) d = en;
            if (maksimum is { } ust && d > ust) d = ust;
            return d;
        }
    }

    public bool SabitBasamak
    {
        get => sabit;
        set { sabit = value; kutu.Text = Yaz(Deger); }
    }

    string Yaz(decimal? d) => d?.ToString(sabit ? "N" + basamak : "#,0." + new string('#', Math.Max(1, basamak)), Kultur) ?? "";
}

public sealed class SecimAlani : GirdiAlani
{
    readonly ComboBox kutu;

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bos, string? yerTutucu, bool aramali) : base(etiket)
    {
        var liste = secenekler.ToList();
        if (bos != null) liste.Insert(0, new SecimOgesi("", bos));
        kutu = new ComboBox { ItemsSource = liste, ItemTemplate = Sablon(), Padding = new Thickness(6, 4, 6, 4) };
        kutu.SelectedItem = liste.FirstOrDefault(o => o.Deger == (secili ?? (bos != null ? "" : null)));
        kutu.SelectionChanged += (_, _) => Bildir();
        if (aramali) Aranir(liste);
        Children.Add(YerTutuculu(kutu, () => kutu.Text, yerTutucu));
    }

    public string? SeciliDeger => (kutu.SelectedItem as SecimOgesi)?.Deger;

    // Typing filters the list to the options whose text or second line contains what was typed.
    void Aranir(List<SecimOgesi> liste)
    {
        kutu.IsEditable = true;
        kutu.IsTextSearchEnabled = false;
        kutu.StaysOpenOnEdit = true;
        TextSearch.SetTextPath(kutu, nameof(SecimOgesi.Metin));
        var gorunum = CollectionViewSource.GetDefaultView(liste);
        kutu.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, e) =>
        {
            if (kutu.SelectedItem is SecimOgesi s && s.Metin == kutu.Text) { gorunum.Filter = null; return; }
            // Typing over the chosen option drops the choice but keeps what was typed: left selected, the
            // option would be filtered out below, and losing it that way clears the box mid-word.
            if (kutu.SelectedItem != null && e.OriginalSource is TextBox t)
            {
                var (yazilan, imlec) = (t.Text, t.CaretIndex);
                kutu.SelectedItem = null;
                t.Text = yazilan;
                t.CaretIndex = imlec;
            }
            var aranan = kutu.Text.Trim();
            gorunum.Filter = o => o is SecimOgesi s2 && (s2.Metin.Contains(aranan, StringComparison.CurrentCultureIgnoreCase)
                || (s2.Aciklama ?? "").Contains(aranan, StringComparison.CurrentCultureIgnoreCase));
            if (kutu.IsKeyboardFocusWithin) kutu.IsDropDownOpen = true;
        }));
    }

    // Item: optional icon, the text and a muted second line.
    static DataTemplate Sablon()
    {
        var p = new FrameworkElementFactory(typeof(StackPanel));
        foreach (var (yol, soluk) in new[] { (nameof(SecimOgesi.Metin), false), (nameof(SecimOgesi.Aciklama), true) })
        {
            var t = new FrameworkElementFactory(typeof(TextBlock));
            t.SetBinding(TextBlock.TextProperty, new Binding(yol));
            if (soluk)
            {
                t.SetValue(TextBlock.FontSizeProperty, 11.0);
                t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                t.SetBinding(UIElement.VisibilityProperty, new Binding(yol) { Converter = new BosGizle() });
            }
            p.AppendChild(t);
        }
        var satir = new FrameworkElementFactory(typeof(DockPanel));
        var simge = new FrameworkElementFactory(typeof(TextBlock));
        simge.SetBinding(TextBlock.TextProperty, new Binding(nameof(SecimOgesi.Ikon)) { Converter = new SimgeCevir() });
        simge.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        simge.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI Symbol, Segoe UI Emoji, Segoe UI"));
        satir.AppendChild(simge);
        satir.AppendChild(p);
        var s = new DataTemplate(typeof(SecimOgesi)) { VisualTree = satir };
        s.Seal();
        return s;
    }

    sealed class BosGizle : IValueConverter
    {
        public object Convert(object? v, Type t, object? p, CultureInfo c) => string.IsNullOrEmpty(v as string) ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
    }

    sealed class SimgeCevir : IValueConverter
    {
        public object Convert(object? v, Type t, object? p, CultureInfo c) => v is string ikon ? SimgeMetni(ikon) : "";
        public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
    }
}

public sealed class TarihAlani : GirdiAlani
{
    readonly DatePicker kutu;

    internal TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        kutu = new DatePicker { SelectedDate = deger, SelectedDateFormat = DatePickerFormat.Short, Language = System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR") };
        kutu.SelectedDateChanged += (_, _) => Bildir();
        Children.Add(kutu);
    }

    public DateTime? Deger => kutu.SelectedDate;
}

public sealed class OnayAlani : GirdiAlani
{
    readonly CheckBox kutu;

    internal OnayAlani(string metin, bool deger) : base(null)
    {
        kutu = new CheckBox { Content = metin, IsChecked = deger, VerticalContentAlignment = VerticalAlignment.Center };
        kutu.Checked += (_, _) => Bildir();
        kutu.Unchecked += (_, _) => Bildir();
        Children.Add(kutu);
    }

    public bool Deger => kutu.IsChecked == true;
}

public static partial class Ui
{
    public static MetinAlani Metin(string? etiket = null, string? deger = null, string? yerTutucu = null) => new(etiket, deger, yerTutucu);

    /// <summary>Number field. varsayilan is the number shown when deger is null.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak = 2, decimal? minimum = null, bool eksi = false,
        decimal? maksimum = null, string? sonek = null, decimal? varsayilan = null)
        => new(etiket, deger ?? varsayilan, basamak, minimum, eksi, maksimum, sonek);

    public static SayiAlani Para(string? etiket, decimal? deger, string? sonek = null) => new(etiket, deger, 2, null, false, null, sonek);

    /// <summary>Drop-down; bosSecenek adds a first option with an empty value (e.g. "all").</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosSecenek = null)
        => new(etiket, secenekler, secili, bosSecenek, null, false);

    public static SecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? yerTutucu = null)
        => new(etiket, secenekler, secili, null, yerTutucu, true);

    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null) => new(etiket, deger);

    public static OnayAlani OnayKutusu(string metin, bool deger) => new(metin, deger);

    /// <summary>Fields on a twelve-column grid, wrapping to a new row when a row is full.</summary>
    public static UIElement Form(params (UIElement alan, AlanGenisligi genislik)[] alanlar)
    {
        var g = new Grid { Margin = new Thickness(-6, 0, -6, 0) };
        for (var i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int satir = -1, sutun = 12;
        foreach (var (alan, genislik) in alanlar)
        {
            var n = Math.Clamp((int)genislik, 1, 12);
            if (sutun + n > 12) { g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); satir++; sutun = 0; }
            var k = new Border { Child = alan, Padding = new Thickness(6, 0, 6, 10), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetRow(k, satir);
            Grid.SetColumn(k, sutun);
            Grid.SetColumnSpan(k, n);
            g.Children.Add(k);
            sutun += n;
        }
        return g;
    }
}
