namespace Bit.Braretor;

/// <summary>Processes the rows [top, bottom) with a context of its own.</summary>
public delegate void BraretorRowBand(int top, int bottom, BraretorOperationContext context);
