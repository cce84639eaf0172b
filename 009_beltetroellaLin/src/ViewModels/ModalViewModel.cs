/*
 * Mirrors the modal service's state for binding. The ModalShown event stores the context and shows
 * the overlay, ModalClosed hides it and clears the context, and the close command only tells the
 * service that the user closed it.
 */
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using System;
using System.Windows.Input;


namespace beltetro.ellaLin.ViewModels
{
	public class ModalViewModel : ViewModelBase
	{
		private IModalService _modalService;

		private IModalContext _modalContext;

		private bool _isVisible;

		public ICommand CloseCommand { get; init; }

		public IModalContext ModalContext
		{
            get
			{ 
				return _modalContext; 
			}
            set
			{
				if (_modalContext != value)
				{
					_modalContext = value;
					OnPropertyChanged(nameof(ModalContext));
				}
			}
		}

		public bool IsVisible
		{
            get
			{ 
				return _isVisible; 
			}
            set
			{ 
				// Notifies on every assignment, even when the value is unchanged.
				_isVisible = value;
				OnPropertyChanged(nameof(IsVisible));
			}
		}


		public ModalViewModel(IModalService modalService)
		{
			_isVisible = false;

            _modalService = modalService;

            // 1. Команда закрытия передаёт закрытие окна сервису.
            CloseCommand = new RelayCommand(() => _modalService.OnModalClosedByUser());


            // 2. Обработчик события ModalShown.
            _modalService.ModalShown += delegate(object? s, IModalContext context)
            {                
                // The context is set before IsVisible, so bound content is in place when the
                // overlay appears; on close the order is reversed.
                ModalContext = context;
                IsVisible = true;
            };

            // 3. Обработчик события ModalClosed.
            _modalService.ModalClosed += delegate (object? s, EventArgs e)
            {
                IsVisible = false;
                ModalContext = null;
            };
		}
	}
}
