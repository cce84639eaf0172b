/*
 * Immutable icon description: an image source with its display width and height.
 */
namespace beltetro.ellaLin.Models;

public readonly struct IconData
{
   public object Source { get; init;}
   public double Width { get; init;}
   public double Height { get; init;}
}
