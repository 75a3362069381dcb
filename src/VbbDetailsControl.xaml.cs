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
            // The XAML binds BinaryDataBlockItems to the loaded file's blocks, through the
            // window's DataContext. DictionaryItems and WavFileItems have nothing bound.
            this.InitializeComponent();
        }

        #endregion
    }
}
