namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// The tariffs offered to a new user.
/// </summary>
public enum TariffType
{
   OneMonth,
   SixMonths,
   TwelveMonths
}
