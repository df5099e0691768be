/*
 * Holds the ordering screen's observable state in three levels. A variant tracks its quantity,
 * sold-out flag and remaining stock. Groups bundle variants with a brush. Sections hold groups,
 * carry an active flag and a count of chosen items. Derived flags are raised together with their
 * source properties, so bindings refresh without manual calls. Anzahl is a plain settable value
 * and is not derived from the variants' quantities.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Telriro.Core.Katalog;

namespace Telriro.App.ViewModels;

/// <summary>Eine Auswahlvariante (Grösse / Käseart …) eines Artikels.</summary>
public sealed partial class VarianteVm : ObservableObject
{
    public VarianteVm(Artikel artikel, string bezeichnung, string preis)
    {
        Artikel = artikel;
        Bezeichnung = bezeichnung;
        Preis = preis;
    }

    public Artikel Artikel { get; }
    public string Bezeichnung { get; }
    public string Preis { get; }

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Gewaehlt))]
    private int _menge;

    /// <summary>
    /// Refreshes whenever Menge changes, through the attribute above. Zero and negative quantities
    /// both count as not chosen.
    /// </summary>
    public bool Gewaehlt => Menge > 0;

    /// <summary>Ausverkauft – kann nicht nachbestellt werden.</summary>
    [ObservableProperty]
    private bool _ausverkauft;

    /// <summary>
    /// HatRest depends on both Rest and Ausverkauft. Rest notifies through its attribute, while
    /// this hook covers the flag, so a change to either one refreshes the binding.
    /// </summary>
    partial void OnAusverkauftChanged(bool value) => OnPropertyChanged(nameof(HatRest));

    /// <summary>Wie viele noch übrig sind.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(RestText), nameof(HatRest))]
    private int? _rest;

    /// <summary>
    /// With Rest 3 and not sold out this is true. It is false for Rest null or 0, or whenever the
    /// variant is sold out.
    /// </summary>
    public bool HatRest => Rest is > 0 && !Ausverkauft;
    /// <summary>
    /// Only null gives empty text, so Rest 0 still shows "noch 0".
    /// </summary>
    public string RestText => Rest is { } m ? $"noch {m}" : string.Empty;
}

/// <summary>Eine Gruppe gleichartiger Produkte desselben Bereichs.</summary>
public sealed class GruppeVm(
    string name, IBrush farbe, IReadOnlyList<VarianteVm> varianten, bool hatGroessen)
{
    public string Name { get; } = name;
    public IBrush Farbe { get; } = farbe;
    public IReadOnlyList<VarianteVm> Varianten { get; } = varianten;

    /// <summary>Gruppen mit Grössen; ein „Einzeln" ist ein einzelnes Produkt.</summary>
    public bool HatGroessen { get; } = hatGroessen;
    public bool Einzeln => !HatGroessen;

    /// <summary>
    /// Throws if Varianten is empty. A single product is shown through this first entry.
    /// </summary>
    public VarianteVm Haupt => Varianten[0];
}

/// <summary>Ein Bereich als Schritt im Bildschirm.</summary>
public sealed partial class BereichVm : ObservableObject
{
    public BereichVm(
        string schluessel, string titel, string hinweis, IBrush farbe,
        IReadOnlyList<GruppeVm> gruppen)
    {
        Schluessel = schluessel;
        Name = titel;
        Hinweis = hinweis;
        Farbe = farbe;
        Gruppen = gruppen;
    }

    public string Schluessel { get; }
    public string Name { get; }
    public string Hinweis { get; }
    public IBrush Farbe { get; }
    public IReadOnlyList<GruppeVm> Gruppen { get; }

    [ObservableProperty]
    private bool _aktiv;

    /// <summary>Wie viele aus diesem Bereich gewählt sind.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HatAnzahl))]
    private int _anzahl;

    public bool HatAnzahl => Anzahl > 0;
}
