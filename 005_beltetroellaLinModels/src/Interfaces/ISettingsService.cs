using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Loads the settings, local and remote, and holds the ones the VPN settings pages change.
/// </summary>
public interface ISettingsService
{
   string DnsServer { get; set; }
   KillSwitchMode KillSwitchMode { get; set; }
   Encryption SelectedEncryption { get; set; }

   void CheckAndUpdateSettings();
   Task LoadSettingsAsync(bool refresh = false);
   void SetDefaultSettings(bool isForce = false);
}
