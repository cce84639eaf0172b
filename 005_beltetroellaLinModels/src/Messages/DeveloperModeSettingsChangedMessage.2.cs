/*
 * Carries a developer-mode padding limit and domain string, fixed at construction.
 */
namespace beltetro.ellaLin.Models.Messages;

public class DeveloperModeSettingsChangedMessage(short maxPadding, string domain)
{
    public short MaxPadding { get; } = maxPadding;
    public string Domain { get; } = domain;
}
