/*
 * One bar of a signal indicator, with a fixed height and a bindable color.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace beltetro.ellaLin.Models;

public class SignalBar : ObservableObject
{
   private Color _color;
   public int Height { get; }

   public Color Color
   {
      get => _color; set => SetProperty(ref _color, value);
   }

   public SignalBar(int height)
   {
      Height = height;
      // Starts with the SignalBarEmptyColor resource; FindResource throws if that resource is
      // missing.
      Color = (Color)Application.Current.FindResource("SignalBarEmptyColor")!;
   }
}
