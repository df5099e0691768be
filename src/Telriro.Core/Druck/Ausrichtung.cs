/*
 * Defines the three alignment values, left, centre and right, as an enum.
 */
namespace Telriro.Core.Druck;

public enum Ausrichtung { Links, Mitte, Rechts }
