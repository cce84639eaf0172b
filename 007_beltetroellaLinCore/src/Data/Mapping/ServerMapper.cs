/*
 * Converts between the server domain models and the stored entity rows, in both directions.
 * Country conversions hand each server to the per-server overloads. The public IP list and the
 * services dictionary pass through System.Text.Json, so they round-trip as text columns. Reading
 * rows back also rebuilds each server's link to its country object.
 */
using System.Text.Json;

using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Core.Data.Entities;


namespace beltetro.ellaLin.Core.Data.Mapping;

internal static class ServerMapper
{
    /// <summary>
    /// The code passed in is written onto the country row instead of being taken from the source. A
    /// null or empty server list gives a country row with no servers, because the entity's list
    /// starts empty.
    /// </summary>
    public static CountryServerEntity ToEntity(CountryServer source, string code)
    {
        CountryServerEntity countryEntity = new CountryServerEntity
        {
            Code = code,
            CountryCode = source.CountryCode,
            CountryNameEn = source.CountryNameEn,
            CountryNameRu = source.CountryNameRu,
            IsFavorite = source.IsFavorite,
        };

        if (source.Servers != null && source.Servers.Count > 0)
        {
            foreach (Models.Server.Server server in source.Servers)
            {
                countryEntity.Servers.Add(ToEntity(server));
            }
        }

        return countryEntity;
    }

    /// <summary>
    /// Null collections stay null instead of being serialized, so the column holds null rather than
    /// the JSON text null. The row's Id and CountryServerId keep their default values here.
    /// </summary>
    public static ServerEntity ToEntity(Models.Server.Server source)
    {
        return new ServerEntity
        {
            ServerId = source.Id,
            CountryCode = source.CountryCode,
            NameEn = source.NameEn,
            NameRu = source.NameRu,
            PublicIpsJson = source.PublicIps == null ? null : JsonSerializer.Serialize(source.PublicIps),
            RandomPriority = source.RandomPriority,
            LanIp = source.LanIp,
            ServicesJson = source.Services == null ? null : JsonSerializer.Serialize(source.Services),
            Signal = source.Signal,
            State = source.State,
            IsFavorite = source.IsFavorite,
        };
    }

    public static CountryServer ToDomain(CountryServerEntity entity)
    {
        // The list is sized to the entity's server count. Every mapped server gets CountryServer
        // pointing back at this new object, so code holding a server can reach its country.
        CountryServer countryServer = new CountryServer
        {
            CountryCode = entity.CountryCode,
            CountryNameEn = entity.CountryNameEn,
            CountryNameRu = entity.CountryNameRu,
            IsFavorite = entity.IsFavorite,
            Servers = new List<Models.Server.Server>(entity.Servers.Count),
        };

        foreach (ServerEntity serverEntity in entity.Servers)
        {
            Models.Server.Server server = ToDomain(serverEntity);
            server.CountryServer = countryServer;
            countryServer.Servers.Add(server);
        }

        return countryServer;
    }

    /// <summary>
    /// Both null and empty JSON columns read back as null collections. Any other text must parse as
    /// the expected list or dictionary, or JsonSerializer throws.
    /// </summary>
    public static Models.Server.Server ToDomain(ServerEntity entity)
    {
        return new Models.Server.Server
        {
            Id = entity.ServerId,
            CountryCode = entity.CountryCode,
            NameEn = entity.NameEn,
            NameRu = entity.NameRu,
            PublicIps = string.IsNullOrEmpty(entity.PublicIpsJson) ? null : JsonSerializer.Deserialize<List<string>>(entity.PublicIpsJson),
            RandomPriority = entity.RandomPriority,
            LanIp = entity.LanIp,
            Services = string.IsNullOrEmpty(entity.ServicesJson) ? null : JsonSerializer.Deserialize<Dictionary<string, Service>>(entity.ServicesJson),
            Signal = entity.Signal,
            State = entity.State,
            IsFavorite = entity.IsFavorite,
        };
    }
}
