/*
 * Relays modal requests as events: Show raises ModalShown with the given context, and Close raises
 * ModalClosed; with no subscriber, neither call does anything.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using System;
using System.Windows.Threading;

namespace beltetro.ellaLin.Services
{
    public class ModalService : IModalService
    {
        public event EventHandler<IModalContext>? ModalShown;
        public event EventHandler? ModalClosed;

        public void Show(IModalContext context)
        {
            ModalShown?.Invoke(this, context);
        }

        public void Close()
        {
            ModalClosed?.Invoke(this, EventArgs.Empty);
        }

        public void OnModalClosedByUser()
        {
            Close();
        }
    }
}
