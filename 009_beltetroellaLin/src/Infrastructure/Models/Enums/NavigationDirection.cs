/*
 * Four navigation directions, plus None for when no direction applies.
 */
namespace beltetro.ellaLin.Infrastructure.Models.Enums;

public enum NavigationDirection
{
    Left,
    Right,
    Up,
    Down,
    None
}
