/*
 * One bar of a signal-strength indicator: a fixed height set at construction and a bindable color
 * that starts as the SignalBarEmptyColor resource.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace beltetro.ellaLin.Models;

public class SignalBar : ObservableObject
{
    private Color _color;

    public int Height { get; }

    public Color Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    public SignalBar(int height)
    {
        Height = height;
        Color = (Color)System.Windows.Application.Current.FindResource("SignalBarEmptyColor");
    }
}
