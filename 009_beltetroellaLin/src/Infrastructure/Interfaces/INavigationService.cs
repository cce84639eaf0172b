using System.Windows.Controls;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Infrastructure.Interfaces;

public interface INavigationService
{
    event EventHandler<NavigationEventArgs> NavigatedViewChanged;

    /// <summary>
    /// T must be a UserControl that also accepts a navigation parameter through INavigable.
    /// </summary>
    void NavigateTo<T>(object? parameter = null, Boolean slide = false, PagesEnum page = default)
        where T : UserControl, INavigable;

    void GoBack();
    void SetFrame(Frame frame);
    void SetContentControl(ContentControl contentControl);
}
