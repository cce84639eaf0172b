namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Starts with the program and connects on launch or on a network change, as the settings say.
/// </summary>
public interface IAutomationService
{
}
