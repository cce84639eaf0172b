namespace beltetro.ellaLin.Models.Interfaces;

public interface ISettingsService
{
}
