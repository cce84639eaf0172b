using System.Collections.ObjectModel;

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// The tariffs offered for purchase.
/// </summary>
public interface ITariffService
{
   List<TariffModel> TariffsSource { get; }

   Task InitializeAsync();
   Task RefreshTariffsAsync();
   Task UpdateTariffsLocalizationAsync(ObservableCollection<TariffModel> TariffsSource);
}
