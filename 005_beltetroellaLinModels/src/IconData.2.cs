/*
 * Immutable image description: an untyped source plus its display width and height.
 */
namespace beltetro.ellaLin.Models;

public readonly struct IconData
{
    public object Source { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
}
