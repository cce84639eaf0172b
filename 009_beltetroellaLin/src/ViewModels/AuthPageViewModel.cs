/*
 * View model for the authentication page's input field; it notifies bindings whenever the text
 * changes.
 */
using beltetro.ellaLin.Infrastructure.Utils;

namespace beltetro.ellaLin.ViewModels;

public class AuthPageViewModel : PropertyChangedBase
{
    private string _inputTextBox;

    public AuthPageViewModel()
    {
        _inputTextBox = "Почта или код";
    }

    public string InputTextBox
    {
        get => _inputTextBox;
        set
        {
            _inputTextBox = value;
            OnPropertyChanged(nameof(InputTextBox));
            // IsInputEmpty is derived from the text, so it is raised again on every change; the
            // initial prompt text is not blank, so it starts false.
            OnPropertyChanged(nameof(IsInputEmpty));
        }
    }

    public bool IsInputEmpty
    {
        get => string.IsNullOrWhiteSpace(InputTextBox);
    }
}
