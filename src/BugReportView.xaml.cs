/*
 * Raises ViewDone when its button is clicked, so any subscriber can react to the view finishing.
 * It holds no other logic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    public partial class BugReportView : UserControl
    {
        public BugReportView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers the event field is null, so the click does nothing.
            if (ViewDone != null)
            {
                ViewDone(this, EventArgs.Empty);
            }
        }

        public event EventHandler ViewDone;
    }
}
