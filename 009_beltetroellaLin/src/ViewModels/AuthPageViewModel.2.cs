/*
 * Holds the text of an authentication input box for data binding, starting from a non-empty prompt
 * string, and reports whether the current text is null, empty or whitespace.
 */
using beltetro.ellaLin.Infrastructure.Utils;

namespace beltetro.ellaLin.ViewModels
{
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
                // IsInputEmpty is computed from InputTextBox, so each set must raise its
                // notification too or bound views keep the stale value.
                OnPropertyChanged(nameof(IsInputEmpty));
            }
        }
        
        public bool IsInputEmpty => string.IsNullOrWhiteSpace(InputTextBox);
    }
}
