namespace Bit.Braretor;

/// <summary>One property of a HEIF item property container.</summary>
internal readonly record struct BraretorHeifProperty(uint Type, int Offset, int Length);
