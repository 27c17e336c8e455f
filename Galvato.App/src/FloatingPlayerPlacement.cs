namespace Galvato.App;

/// <summary>
/// Geometry and z-order preference for the embedded floating player.
/// </summary>
/// <param name="Left">Window x position.</param>
/// <param name="Top">Window y position.</param>
/// <param name="Width">Player width.</param>
/// <param name="Height">Player height.</param>
/// <param name="Pinned">Whether the player is pinned on top.</param>
public sealed record FloatingPlayerPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    bool Pinned);
