/*
 * Holds the DNS server address for binding. It starts from the stored setting or the fallback and
 * passes each changed value on to the settings service.
 */
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
namespace beltetro.ellaLin.ViewModels;

public class AdditionalViewModel : ObservableObject
{
    private const string FallBackDns = "1.1.1.1";

    private string dv = SettingsProvider.Instance.GetSetting("DnsServer", FallBackDns);

    public string DnsServer
    {
        get => dv;
        set
        {
            // The settings service is only written when the value actually changes.
            if (SetProperty(ref dv, value))
            {
                ServiceLocator.SettingsService.DnsServer = value;
            }
        }
    }
}
