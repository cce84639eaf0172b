/*
 * Modal whose close button and cross button both raise CloseRequested, which leaves the actual
 * closing to the host.
 */
using System;
using System.Windows.Controls;

namespace beltetro.ellaLin.Modals
{
    /// <summary>
    /// Interaction logic for EmailTroubleModal.xaml
    /// </summary>
    public partial class EmailTroubleModal : UserControl
    {
        public event EventHandler CloseRequested;

        public EmailTroubleModal()
        {
            InitializeComponent();

            CloseButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

            CrossBtn.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
