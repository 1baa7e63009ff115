/*
 * Code-behind for the main window, which expects its DataContext to be an Updater view model. It
 * turns the view model's status events into message boxes and starts controller detection when the
 * window loads. It asks for confirmation before running the update command, and cleans up the core
 * API on close unless the user chooses to keep a busy window open.
 */
using System.ComponentModel;
using System.Windows;
using ThunderboltUpdaterHost.ViewModel;
using FwUpdaterCore;
using FwUpdaterCore.Properties;

namespace ThunderboltUpdaterHost.View 
{
    /// <summary>
    /// Interaction logic for UpdaterWindow.xaml
    /// </summary>
    public partial class UpdaterWindow : Window
    {
        public UpdaterWindow()
        {
            InitializeComponent();

            // Subscribes only when DataContext is already an Updater after InitializeComponent
            // returns; a DataContext assigned later gets no handler, so its status events show no
            // message box.
            if (DataContext is Updater vm)
            {
                vm.StatusChanged += (msg, icon) =>
                {
                    MessageBox.Show(msg, FwUpdaterCore.Properties.Resources.MessageBoxCaption, MessageBoxButton.OK, icon);
                };
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing proceeds when there is no Updater, when it is idle, or when the user answers
            // Yes. No is the default button, so pressing Enter keeps the window open.
            if (!(DataContext is Updater context) || !context.Busy ||
                MessageBoxResult.Yes == MessageBox.Show("Updater is still busy. Are you sure you want to close it?",
                        FwUpdaterCore.Properties.Resources.MessageBoxCaption, MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No)
               )
            {
                // Cleanup runs only on the path where the window really closes.
                FwUpdateCoreAPI.CleanUp();

            }
            else
            {
                // Cancelling keeps both the window and the running operation alive.
                e.Cancel = true;
            }
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as Updater)?.DetectCommand.Execute(null);
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Cancel, including dismissing the box with Esc, returns before the update command
            // runs.
            if (MessageBox.Show(FwUpdaterCore.Properties.Resources.UpdateReadyToStart, FwUpdaterCore.Properties.Resources.MessageBoxCaption, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.Cancel)
            {
                return;
            }

            (DataContext as Updater)?.UpdateCommand.Execute(null);
        }
    }

}
