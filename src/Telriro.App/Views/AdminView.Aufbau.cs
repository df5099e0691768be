/*
 * Builds the whole admin view in code: shared styles, a header with tab buttons and save and close
 * actions, a message strip that can be dismissed, and a version footer. Below these, one Panel
 * stacks five sections on top of each other, and a bound flag per section decides which of them
 * are visible. Small static helpers create the repeated buttons, cards, headers and bindings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Telriro.App.ViewModels;

namespace Telriro.App.Views;

public sealed partial class AdminView : UserControl
{
    private void InitializeComponent() => InitializeComponent(this);

    private static void InitializeComponent(AdminView adminView)
    {
        adminView[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Hintergrund");
        adminView.Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(3, 0, 3, 0))
            }
        });
        adminView.Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(Layoutable.MarginProperty, new Thickness(3, 0, 3, 0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        adminView.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("spalte"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text2")),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0))
            }
        });
        adminView.Styles.Add(new Style(x => x.OfType<Border>().Class("kpi"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Flaeche")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(Decorator.PaddingProperty, new Thickness(20, 16, 20, 16)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 0)),
                new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("KartenSchatten"))
            }
        });
        adminView.Styles.Add(new Style(x => x.OfType<Button>().Class("aktion").Class("klein"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)
            }
        });
        adminView.Content = new DockPanel
        {
            Children =
            {
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("Kopf"),
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("Rand"),
                    BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(24, 0, 24, 0), Height = 76,
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Verwaltung", FontSize = 24, FontWeight = FontWeight.ExtraBold, VerticalAlignment = VerticalAlignment.Center
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1, Orientation = Orientation.Horizontal, Margin = new Thickness(28, 0, 28, 0), VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    Reiter("Statistik", "StatistikAktiv", "statistik", false),
                                    Reiter("Bons", "BonsAktiv", "bons", false),
                                    Reiter("Artikel", "ArtikelAktiv", "artikel", true),
                                    Reiter("Drucker & Ausgaben", "DruckerAktiv", "drucker", true),
                                    Reiter("Einstellungen", "EinstellungenAktiv", "einstellungen", true)
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2, Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new Button
                                    {
                                        Classes = { "primaer" }, MinHeight = 48, Padding = new Thickness(22, 0, 22, 0), FontSize = 17, Content = "Speichern",
                                        [!Visual.IsVisibleProperty] = new Binding("IstChef"),
                                        [!Button.CommandProperty] = new Binding("SpeichernCommand")
                                    },
                                    new Button
                                    {
                                        Classes = { "aktion" }, MinHeight = 48, Padding = new Thickness(22, 0, 22, 0), Content = "Zur Kasse",
                                        [!Button.CommandProperty] = new Binding("SchliessenCommand")
                                    }
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    [!Visual.IsVisibleProperty] = new Binding("HatMeldung"),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("Dunkel"),
                    Padding = new Thickness(24, 10, 24, 10),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Meldung"),
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("DunkelText"),
                                FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
                            },
                            Aktion("OK", "MeldungSchliessenCommand", 1)
                        }
                    }
                },
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    [!TextBlock.TextProperty] = new Binding("Version"),
                    Classes = { "hinweis" }, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 6, 16, 6)
                },
                new Panel
                {
                    Margin = new Thickness(24, 20, 24, 20),
                    Children =
                    {
                        new DockPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("StatistikAktiv"),
                            Children =
                            {
                                new Border
                                {
                                    [DockPanel.DockProperty] = Dock.Left, Width = 230,
                                    [!Border.BackgroundProperty] = new DynamicResourceExtension("Flaeche"),
                                    CornerRadius = new CornerRadius(18), Padding = new Thickness(8), Margin = new Thickness(0, 0, 20, 0),
                                    Child = new ScrollViewer
                                    {
                                        Content = new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("TagListe"),
                                            ItemTemplate = new FuncDataTemplate<TagAuswahl>((_, _) => ErstelleAnsichtsknopf())
                                        }
                                    }
                                },
                                new DockPanel
                                {
                                    Children =
                                    {
                                        new UniformGrid
                                        {
                                            [DockPanel.DockProperty] = Dock.Top, Columns = 4, Margin = new Thickness(0, 0, -12, 18),
                                            Children =
                                            {
                                                Kennzahl("Bestellungen", "BestellungenText"),
                                                Kennzahl("Stück", "StueckText"),
                                                Kennzahl("Umsatz (ohne Pfand)", "UmsatzText"),
                                                Kennzahl("Pfand-Saldo", "PfandText")
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 14, 0, 0),
                                            Children =
                                            {
                                                Aktion("Tagesabschluss drucken", "TagesabschlussDruckenCommand"),
                                                Aktion("Als CSV exportieren (Dokumente)", "ExportierenCommand")
                                            }
                                        },
                                        Karte(new Thickness(20, 14, 20, 14), new DockPanel
                                        {
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    [DockPanel.DockProperty] = Dock.Top, ColumnDefinitions = new ColumnDefinitions("*,140,80,340,120"), Margin = new Thickness(0, 0, 0, 8),
                                                    Children =
                                                    {
                                                        Spalte("ARTIKEL", 0),
                                                        Spalte("KATEGORIE", 1),
                                                        Spalte("STÜCK", 2),
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 4, Classes = { "spalte" }, Text = "UMSATZ", HorizontalAlignment = HorizontalAlignment.Right
                                                        }
                                                    }
                                                },
                                                new ScrollViewer
                                                {
                                                    Content = new ItemsControl
                                                    {
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("StatistikZeilen"),
                                                        ItemTemplate = new FuncDataTemplate<StatistikZeile>((_, _) => ErstelleKennzahlzeile())
                                                    }
                                                }
                                            }
                                        })
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            [!Visual.IsVisibleProperty] = new Binding("BonsAktiv"),
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("Flaeche"),
                            CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 12, 16, 12),
                            Child = new DockPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        [DockPanel.DockProperty] = Dock.Top, Classes = { "hinweis" }, Margin = new Thickness(6, 0, 0, 10),
                                        Text = "Die letzten 50 Bons. Nachdruck kommt in die Druckwarteschlange. Storno nimmt den Bon aus der Statistik (nur mit Admin-PIN)."
                                    },
                                    new ScrollViewer
                                    {
                                        Content = new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Bons"),
                                            ItemTemplate = new FuncDataTemplate<BonZeileAdmin>((_, _) => ErstelleBestellZeile())
                                        }
                                    }
                                }
                            }
                        },
                        new DockPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("ArtikelAktiv"),
                            Children =
                            {
                                new StackPanel
                                {
                                    [DockPanel.DockProperty] = Dock.Top, Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 12),
                                    Children =
                                    {
                                        Aktion("+ Neuer Artikel", "ArtikelNeuCommand"),
                                        new TextBlock
                                        {
                                            Classes = { "hinweis" }, VerticalAlignment = VerticalAlignment.Center,
                                            Text = "Kategorie: E = Essen (Küche), G = Getränke, VK = Verkauf, PG/PE = Pfand. Größen erkennt die Kasse am Namen (0.1l, 0.2l, Flasche)."
                                        }
                                    }
                                },
                                Karte(new Thickness(16, 12, 16, 12), new DockPanel
                                {
                                    Children =
                                    {
                                        new Grid
                                        {
                                            [DockPanel.DockProperty] = Dock.Top, ColumnDefinitions = new ColumnDefinitions("80,*,110,120,90,80,60"), Margin = new Thickness(0, 0, 0, 6),
                                            Children =
                                            {
                                                Spalte("NR.", 0),
                                                Spalte("NAME", 1),
                                                Spalte("PREIS €", 2),
                                                Spalte("KATEGORIE", 3),
                                                Spalte("PLATZ", 4),
                                                Spalte("PFAND", 5)
                                            }
                                        },
                                        new ScrollViewer
                                        {
                                            Content = new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Artikel"),
                                                ItemTemplate = new FuncDataTemplate<ArtikelBearbeiten>((_, _) => ArtikelZeileErstellen())
                                            }
                                        }
                                    }
                                })
                            }
                        },
                        new ScrollViewer
                        {
                            [!Visual.IsVisibleProperty] = new Binding("DruckerAktiv"),
                            Content = new StackPanel
                            {
                                Spacing = 18,
                                Children =
                                {
                                    Karte(new Thickness(16, 12, 16, 12), new StackPanel
                                    {
                                        Spacing = 6,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                Children =
                                                {
                                                    Titel("Drucker"),
                                                    Aktion("+ Drucker", "DruckerNeuCommand", 1)
                                                }
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("120,180,*,90,90,150,60"), Margin = new Thickness(0, 6, 0, 0),
                                                Children =
                                                {
                                                    Spalte("KÜRZEL", 0),
                                                    Spalte("NAME", 1),
                                                    Spalte("IP-ADRESSE", 2),
                                                    Spalte("PORT", 3),
                                                    Spalte("ZEICHEN", 4)
                                                }
                                            },
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Drucker"),
                                                ItemTemplate = new FuncDataTemplate<DruckerBearbeiten>((_, _) => DruckerZeileErstellen())
                                            }
                                        }
                                    }),
                                    Karte(new Thickness(16, 12, 16, 12), new StackPanel
                                    {
                                        Spacing = 6,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                Children =
                                                {
                                                    new StackPanel
                                                    {
                                                        Children =
                                                        {
                                                            Titel("Ausgaben – welche Kategorie druckt wohin"),
                                                            new TextBlock
                                                            {
                                                                Classes = { "hinweis" },
                                                                Text = "Der Abholschein geht an die Kasse (sonst an den ersten Drucker). „Je Stück“ = ein Zettel pro Portion, z. B. Küche."
                                                            }
                                                        }
                                                    },
                                                    new Button
                                                    {
                                                        [Grid.ColumnProperty] = 1, Classes = { "aktion", "klein" }, Content = "+ Ausgabe",
                                                        [!Button.CommandProperty] = new Binding("AusgabeNeuCommand"),
                                                        VerticalAlignment = VerticalAlignment.Top
                                                    }
                                                }
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("140,160,*,110,60"), Margin = new Thickness(0, 6, 0, 0),
                                                Children =
                                                {
                                                    Spalte("KATEGORIE", 0),
                                                    Spalte("DRUCKER (KÜRZEL)", 1),
                                                    Spalte("TITEL AUF DEM ZETTEL", 2),
                                                    Spalte("JE STÜCK", 3)
                                                }
                                            },
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Ausgaben"),
                                                ItemTemplate = new FuncDataTemplate<AusgabeBearbeiten>((_, _) => AusgabeZeileErstellen())
                                            }
                                        }
                                    })
                                }
                            }
                        },
                        new StackPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("EinstellungenAktiv"),
                            Spacing = 18, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left,
                            Children =
                            {
                                Karte(new Thickness(20, 16, 20, 16), new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        Titel("Kopfzeilen auf dem Abholschein"),
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("Kopfzeile1"), Watermark = "z. B. Lindenhof"
                                        },
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("Kopfzeile2"), Watermark = "z. B. www.lindenhof.example"
                                        }
                                    }
                                }),
                                Karte(new Thickness(20, 16, 20, 16), new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        Titel("PINs ändern"),
                                        new TextBlock
                                        {
                                            Classes = { "hinweis" }, TextWrapping = TextWrapping.Wrap,
                                            Text = "Leer lassen = PIN bleibt. Admin-PIN öffnet alles, Statistik-PIN nur die Statistik. Gespeichert wird nur ein Hash, nie die PIN selbst."
                                        },
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("NeueAdminPin"), PasswordChar = '•', Watermark = "Neue Admin-PIN (mind. 4 Ziffern)"
                                        },
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("NeueStatistikPin"), PasswordChar = '•', Watermark = "Neue Statistik-PIN (mind. 4 Ziffern)"
                                        }
                                    }
                                }),
                                Karte(new Thickness(20, 16, 20, 16), new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        Titel("Datensicherung"),
                                        new TextBlock
                                        {
                                            Classes = { "hinweis" }, TextWrapping = TextWrapping.Wrap,
                                            Text = "Automatisch beim Start und beim Beenden in den Ordner „Sicherungen“ neben den Daten (30 Tage). Optional zusätzlich in einen zweiten Ordner, z. B. einen USB-Stick (60 Tage)."
                                        },
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("SicherungZusatz"), Watermark = "Zusatzordner, z. B. E:\\Telriro-Sicherung"
                                        },
                                        Aktion("Jetzt sichern", "JetztSichernCommand")
                                    }
                                }),
                                Karte(new Thickness(20, 16, 20, 16), new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        Titel("Updates"),
                                        new TextBlock
                                        {
                                            Classes = { "hinweis" }, TextWrapping = TextWrapping.Wrap,
                                            Text = "Die Kasse prüft beim Start auf gm.lindenhof.example. Ein Update wird im Hintergrund geladen und beim nächsten Start eingespielt – ohne Internet läuft alles normal weiter."
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("Version") { StringFormat = "Installiert: {0}" },
                                            FontSize = 16
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal, Spacing = 10,
                                            [!Visual.IsVisibleProperty] = FensterBindung("HatUpdate"),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = FensterBindung("UpdateVersion", "Bereit: {0}"),
                                                    FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center
                                                },
                                                new Button
                                                {
                                                    Classes = { "aktion", "klein" }, Content = "Jetzt neu starten",
                                                    [!Button.CommandProperty] = FensterBindung("JetztAktualisierenCommand")
                                                }
                                            }
                                        }
                                    }
                                })
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Creates a tab button that sends its parameter to TabWaehlenCommand. The "aktiv" class
    /// follows the bool at aktivPfad, and tabs with nurChef are visible only while IstChef is true.
    /// </summary>
    private static Button Reiter(string text, string aktivPfad, string parameter, bool nurChef)
    {
        var reiter = new Button
        {
            Classes = { "tab" },
            Content = text,
            [!Button.CommandProperty] = new Binding("TabWaehlenCommand"),
            CommandParameter = parameter
        };
        reiter.BindClass("aktiv", new Binding(aktivPfad), null);
        if (nurChef)
            reiter[!Visual.IsVisibleProperty] = new Binding("IstChef");
        return reiter;
    }

    private static Button Aktion(string text, string befehl, int spalte = 0) => new Button
    {
        [Grid.ColumnProperty] = spalte,
        Classes = { "aktion", "klein" },
        Content = text,
        [!Button.CommandProperty] = new Binding(befehl)
    };

    private static Border Kennzahl(string titel, string pfad) => new Border
    {
        Classes = { "kpi" },
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = titel, Classes = { "hinweis" } },
                new TextBlock { [!TextBlock.TextProperty] = new Binding(pfad), FontSize = 36, FontWeight = FontWeight.ExtraBold }
            }
        }
    };

    private static Border Karte(Thickness innenabstand, Control inhalt) => new Border
    {
        [!Border.BackgroundProperty] = new DynamicResourceExtension("Flaeche"),
        CornerRadius = new CornerRadius(18),
        Padding = innenabstand,
        Child = inhalt
    };

    private static TextBlock Spalte(string text, int spalte) => new TextBlock
    {
        [Grid.ColumnProperty] = spalte, Classes = { "spalte" }, Text = text
    };

    private static TextBlock Titel(string text) => new TextBlock
    {
        Text = text, FontSize = 20, FontWeight = FontWeight.ExtraBold
    };

    /// <summary>
    /// Binds to a property of the enclosing Window's DataContext instead of this view's, which is
    /// used for the update state; format, if given, is applied as StringFormat.
    /// </summary>
    private static Binding FensterBindung(string pfad, string? format = null) => new Binding("DataContext." + pfad)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        StringFormat = format
    };
}
