/*
 * Declares a modal dialog service and the context passed to Show. The context holds the content,
 * an optional title, and optional text and command for a primary button and a secondary button. A
 * dialog can therefore leave out either button.
 */
using System.Windows.Input;

namespace beltetro.ellaLin.Infrastructure.Interfaces;

public interface IModalService
{
    event EventHandler<IModalContext> ModalShown;
    event EventHandler ModalClosed;

    void Show(IModalContext context);
    void Close();
    void OnModalClosedByUser();
}

public interface IModalContext
{
    object Content { get; }

    String? Title { get; }
    String? PrimaryButtonText { get; }
    String? SecondaryButtonText { get; }
    ICommand? PrimaryButtonCommand { get; }
    ICommand? SecondaryButtonCommand { get; }
}
