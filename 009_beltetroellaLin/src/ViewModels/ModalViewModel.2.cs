/*
 * Mirrors an injected modal service for a bound overlay. When the service shows a modal, the
 * context is stored and the overlay becomes visible. When the service reports a close, both are
 * reset. The close command only reports the user's close back to the service and leaves the hiding
 * to the ModalClosed event.
 */
using System.Windows.Input;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;

namespace beltetro.ellaLin.ViewModels
{
    public class ModalViewModel : ViewModelBase
    {
        private IModalService _modalService;
        private IModalContext _modalContext;
        private bool _isVisible = false;
        
        public ModalViewModel(IModalService modalService)
        {
            _modalService = modalService;
            
            CloseCommand = new RelayCommand(() =>
            {
                _modalService.OnModalClosedByUser();
            });
            
            _modalService.ModalShown += (s, context) =>
            {
                ModalContext = context;
                IsVisible = true;
            };
            
            // Visibility is cleared before the context is nulled, so the overlay hides before its
            // bound content disappears.
            _modalService.ModalClosed += (s, e) =>
            {
                IsVisible = false;
                ModalContext = null;
            };
        }

        public ICommand CloseCommand { get; init; }
        
        public IModalContext ModalContext
        {
            get => _modalContext;
            set
            {
                // Assigning the same context instance again raises no notification.
                if (_modalContext != value)
                {
                    _modalContext = value;
                    OnPropertyChanged(nameof(ModalContext));
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }
}
