using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Ip;

/// <summary>
/// One address in the list of IP addresses to change to; IsDefault marks the connection's own, IsPrivate one of the account's private addresses.
/// </summary>
public class IpListModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
   private IpSelectingState _state;

   public string Ip { get; set; } = string.Empty;
   public bool IsDefault { get; set; }
   public bool IsPrivate { get; set; }

   public IpSelectingState State
   {
      get => _state;
      set => SetProperty(ref _state, value);
   }
}
