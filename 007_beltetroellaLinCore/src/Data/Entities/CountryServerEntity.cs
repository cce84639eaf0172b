/*
 * Stored row for one country under a lookup code, holding its English and Russian names, a
 * favourite flag and its server rows.
 */
namespace beltetro.ellaLin.Core.Data.Entities;

public class CountryServerEntity
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? CountryCode { get; set; }
    public string? CountryNameEn { get; set; }
    public string? CountryNameRu { get; set; }
    public bool IsFavorite { get; set; }

    public List<ServerEntity> Servers { get; set; } = new List<ServerEntity>();
}
