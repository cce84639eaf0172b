/*
 * Carries changed developer-mode settings: a maximum padding value and a domain string.
 */
namespace beltetro.ellaLin.Models.Messages;

public class DeveloperModeSettingsChangedMessage
{
    public DeveloperModeSettingsChangedMessage(short maxPadding, string domain)
    {
        MaxPadding = maxPadding;
        Domain = domain;
    }

    public short MaxPadding { get; }
    public string Domain { get; }
}
