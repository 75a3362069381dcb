/*
 * Forwards files dropped onto the main grid to the rest of the app through the MVVM Light default
 * messenger, tagged with MainWindow's FileDrop token. A help button explains the layout of the
 * grouped-records output in a message box. Neither handler keeps any state.
 */
namespace VBB_Tester
{
    #region Using Directives

    using System.Text;
    using System.Windows;
    using System.Windows.Controls;

    using GalaSoft.MvvmLight.Messaging;

    #endregion

    /// <summary>
    /// Interaction logic for OfflineControl.xaml.
    /// </summary>
    public partial class OfflineControl : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineControl"/> class.
        /// </summary>
        public OfflineControl()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The main grid_ drop.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The drop event arguments.
        /// </param>
        private void mainGrid_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are forwarded, so dragged text or other formats are ignored.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first path of a multi-file drop is sent and the rest are discarded. The
                // message is a plain string, so a receiver must register for string messages with
                // the same FileDrop token to get it.
                Messenger.Default.Send(((string[])e.Data.GetData(DataFormats.FileDrop))[0], MainWindow.MessageToken.FileDrop);
            }
        }

        private void SaveRecordsHelp_Click(object sender, RoutedEventArgs e)
        {
            // Each line is "day:hh:mm:ss : group numbers". Indented lines are further records of
            // one group that belong to the same GNSS sample but carry their own, finer timestamps.
            // For example, 11.602 through 11.608 are four extra 042 records inside the 11.60
            // sample.
            MessageBox.Show(new StringBuilder().AppendLine("Groups all records by GNSS sample.")
                                            .AppendLine("Shows which other records have been added to the sample and have been logged at differing log rates.")
                                            .AppendLine()
                                            .AppendLine("Example")
                                            .AppendLine("01:09:03:11.60 : 001  042  012  014  040  043  100.")
                                            .AppendLine("Shows groups 001, 042, 012, 014, 040, 043 and 100 were all logged at 09:03:11.60 on day 1.")
                                            .AppendLine()
                                            .AppendLine("Indented lines show groups that have been added to a sample that were not logged at the same rate as the GNSS sample.")
                                            .AppendLine("Example")
                                            .AppendLine("01:09:03:11.60 : 001  042")
                                            .AppendLine("   01:09:03:11.602 : 042")
                                            .AppendLine("   01:09:03:11.604 : 042")
                                            .AppendLine("   01:09:03:11.606 : 042")
                                            .AppendLine("   01:09:03:11.608 : 042")
                                            .AppendLine("Shows groups 001 and 042 were logged at 09:03:11.60 on day 1.")
                                            .AppendLine("Also shows that there are four other records for group 042 which are all part of the same sample, but were logged at different times.").ToString());
        }

        #endregion
    }
}
