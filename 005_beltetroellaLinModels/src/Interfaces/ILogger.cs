namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// The program's log. A null fileName writes to the logger's own file.
/// </summary>
public interface ILogger
{
   void Log(string message, string? fileName = null);
   void LogError(string message);
   void LogInformation(string message);
}
