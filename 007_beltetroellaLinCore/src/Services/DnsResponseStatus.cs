namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// How a name lookup ended.
/// </summary>
internal enum DnsResponseStatus
{
    NoError,
    NameError,
    ServerFailure,
}
