namespace Bit.Braretor;

// Mesures d'un texte rendu : largeur, hauteur, ascendante,
// descendante et nombre de lignes.
public readonly record struct BraretorTextMetrics(float Width, float Height, float Ascent, float Descent, int LineCount);
