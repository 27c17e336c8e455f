/*
 * Eight overlay positions around the edges; there is no middle-centre value.
 */
using System.Windows.Controls;

namespace Galvato.App;

public enum OverlayPlacement
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
