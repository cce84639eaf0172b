/*
 * Stored row for one server, tied to its country row by CountryServerId. The public IP list and
 * the services map are kept as JSON text. ServerId is the server's own id and is separate from the
 * row key Id.
 */
namespace beltetro.ellaLin.Core.Data.Entities;

public class ServerEntity
{
    public int Id { get; set; }
    public int CountryServerId { get; set; }
    public CountryServerEntity? CountryServer { get; set; }

    public int? ServerId { get; set; }
    public string? CountryCode { get; set; }
    public string? NameEn { get; set; }
    public string? NameRu { get; set; }
    public string? PublicIpsJson { get; set; }
    public string? RandomPriority { get; set; }
    public string? LanIp { get; set; }
    public string? ServicesJson { get; set; }
    public int? Signal { get; set; }
    public string? State { get; set; }
    public bool IsFavorite { get; set; }
}
