namespace VBB_Tester
{
    #region Using Directives

    using System.Windows.Controls;

    #endregion

    /// <summary>
    /// Interaction logic for VbbDetailsControl.xaml.
    /// </summary>
    public partial class VbbDetailsControl : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VbbDetailsControl"/> class.
        /// </summary>
        public VbbDetailsControl()
        {
            // This file fills and binds none of the three ItemsControls the XAML declares.
            this.InitializeComponent();
        }

        #endregion
    }
}
