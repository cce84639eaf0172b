namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Sends crash and error reports.
/// </summary>
public interface IGlitchTipReportingService : IDisposable
{
   void Initialize();
}
