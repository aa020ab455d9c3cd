/*
 * View that raises ViewDone when its button is clicked, so subscribers can act once a holder
 * choice is finished. It keeps no state of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    public partial class HolderSelectView : UserControl
    {
        public HolderSelectView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OnViewDone();
        }

        /// <summary>
        /// With no subscribers the event is null and nothing is raised, so the click is silently
        /// ignored.
        /// </summary>
        private void OnViewDone()
        {
            if (ViewDone != null)
            {
                ViewDone(this, EventArgs.Empty);
            }
        }

        public event EventHandler ViewDone;
    }
}
