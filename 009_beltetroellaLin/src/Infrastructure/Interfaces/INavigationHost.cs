/*
 * Exposes the Frame that a host element provides for navigation.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Infrastructure.Interfaces;

public interface INavigationHost
{
    public Frame NavigationFrame { get; }
}
