using System.Windows.Controls;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Infrastructure.Interfaces;

public interface INavigationService
{
    event EventHandler<NavigationEventArgs> NavigatedViewChanged;

    /// <summary>
    /// T is a Page, shown in the frame, or another element, shown in the content control; one that
    /// implements INavigable receives the parameter.
    /// </summary>
    void NavigateTo<T>(object? parameter = null, Boolean slide = false, PagesEnum pageType = default);

    void GoBack();
    void SetFrame(Frame frame);
    void SetContentControl(ContentControl contentControl);
}
