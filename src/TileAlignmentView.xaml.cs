/*
 * Hosts the tile alignment view and adds a Ctrl+Z keyboard shortcut that forwards to UndoButton's
 * command.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.ViewModels;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for TileAlignmentView.xaml
    /// </summary>
    public partial class TileAlignmentView : UserControl
    {
        public TileAlignmentView()
        {
            InitializeComponent();            
              
            // Undo button doesn't support hot key, so add it here.
            InputBinding ib = new  InputBinding(new RelayCommand( this.UndoHotKey),new KeyGesture(System.Windows.Input.Key.Z,ModifierKeys.Control));            
            // The binding sits on this view, so Ctrl+Z only fires while keyboard focus is inside
            // it.
            this.InputBindings.Add(ib);
                                                             
        }

        /// <summary>
        /// Checking IsEnabled makes the shortcut a no-op whenever the undo button cannot be
        /// clicked.
        /// </summary>
        private void UndoHotKey(object param)
        {
            if (UndoButton.IsEnabled)
                UndoButton.Command.Execute(param);
        }

    }
}
