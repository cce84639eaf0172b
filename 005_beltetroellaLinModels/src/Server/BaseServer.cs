/*
 * Bindable base for server list entries, tracking favorite state and highlight segments, both of
 * which are excluded from JSON along with the accessibility texts. Changing IsFavorite
 * re-announces the toggle label and the overridable AccessibleName and AccessibleHelp, so bindings
 * re-read them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace beltetro.ellaLin.Models.Server;

public class BaseServer : ObservableObject
{
   private bool _isFavorite;
   [JsonIgnore]
   public virtual string AccessibleName => string.Empty;
   [JsonIgnore]
   public virtual string AccessibleHelp => string.Empty;
   [JsonIgnore]
   public string FavoriteToggleAccessibleName
   {
      get
      {
         // The label comes from application resources according to state, and a missing resource
         // yields an empty string.
         var name = !IsFavorite 
                    ? Application.Current.TryFindResource("AddToFavoritesButtonString")?.ToString()
                    : Application.Current.TryFindResource("RemoveFromFavoritesButtonString")?.ToString();
         return name ?? string.Empty;
      }
   }
   
   public bool IsFavorite
   {
      get => _isFavorite;
      set
      {
         if (SetProperty(ref _isFavorite, value))
         {
            OnPropertyChanged(nameof(FavoriteToggleAccessibleName));
            OnPropertyChanged(nameof(AccessibleName));
            OnPropertyChanged(nameof(AccessibleHelp));
         }
      }
   }
   private List<TextSegment> _highlightText = [];
   [JsonIgnore]
   public List<TextSegment> HighlightText
   {
      get => _highlightText;
      // Only replacing the list raises a notification; editing it in place does not.
      set => SetProperty(ref _highlightText, value);
   }
}
