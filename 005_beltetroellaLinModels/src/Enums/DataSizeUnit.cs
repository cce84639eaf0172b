namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Unit in which a traffic figure is shown.
/// </summary>
public enum DataSizeUnit
{
   Megabytes,
   Gigabytes,
   Terabytes
}
