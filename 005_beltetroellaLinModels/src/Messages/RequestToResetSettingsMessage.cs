/*
 * Empty record that requests a reset of the settings.
 */
namespace beltetro.ellaLin.Models.Messages;
public record RequestToResetSettingsMessage();
