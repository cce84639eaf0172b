/*
 * Implemented by navigation targets that need the parameter supplied when they are navigated to.
 */
namespace beltetro.ellaLin.Infrastructure.Interfaces;

public interface INavigable
{
    void OnNavigatedTo(object? parameter);
}
