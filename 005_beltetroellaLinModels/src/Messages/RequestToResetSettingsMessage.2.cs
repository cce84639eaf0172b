/*
 * Empty record used as a signal; it carries no data.
 */
namespace beltetro.ellaLin.Models.Messages;

public record RequestToResetSettingsMessage;
