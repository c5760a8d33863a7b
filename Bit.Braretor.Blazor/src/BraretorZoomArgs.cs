/*
 * Packs a zoom factor and a 2D focus point into one immutable value.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Record struct: equal factor and focus give equal values.
/// </summary>
public readonly record struct BraretorZoomArgs(double Factor, Vector2 Focus);
