/*
 * Stored row holding one code string with an integer key.
 */
namespace beltetro.ellaLin.Core.Data.Entities;

public class RequestedCountryEntity
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
