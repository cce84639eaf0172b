/*
 * Notification kinds; None is the first member and therefore the default value.
 */
namespace beltetro.ellaLin.Infrastructure.Models.Enums;

public enum NotificationType
{
    None,
    Update,
    ConnectionTrouble
}
