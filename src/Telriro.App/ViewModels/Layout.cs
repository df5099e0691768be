using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telriro.Core.Bestellungen;
using Telriro.Core.Daten;
using Telriro.Core.Druck;
using Telriro.Core.Katalog;
using Telriro.App.Dienste;

namespace Telriro.App.ViewModels;

/// <summary>Welches der sechs Verkaufs-Layouts gewählt ist.</summary>
public enum Layout { A, B, C, D, E, F }
