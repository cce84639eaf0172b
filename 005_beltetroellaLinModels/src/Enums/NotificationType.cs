namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Kind of a toast notification; Info stands for the same value as Regular.
/// </summary>
public enum NotificationType
{
   Regular = 0,
   Success,
   Warning,
   Error,

   Info = Regular
}
