namespace VBB_Tester
{
    #region Using Directives

    using System.Windows.Controls;

    #endregion

    /// <summary>
    /// Interaction logic for OnlineControl.xaml.
    /// </summary>
    public partial class OnlineControl : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineControl"/> class.
        /// </summary>
        public OnlineControl()
        {
            // The XAML binds to the window's port, its selected port and its commands.
            this.InitializeComponent();
        }

        #endregion
    }
}
