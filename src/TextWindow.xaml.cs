/*
 * A window that shows a block of text and saves it to a file through its Save command. The
 * two-argument constructor stores the file name, the text and the command before the XAML loads.
 * When no usable file name is stored, saving asks for one with a save dialog and remembers it for
 * later saves.
 */
namespace VBB_Tester
{
    #region Using Directives

    using System.IO;
    using System.Windows;
    using System.Windows.Input;

    using Microsoft.Win32;

    using Racelogic.Core.Win;

    #endregion

    /// <summary>
    /// Interaction logic for TextWindow.xaml
    /// </summary>
    public partial class TextWindow : Window
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TextWindow"/> class.
        /// </summary>
        public TextWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextWindow"/> class.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <param name="dataToDisplay">
        /// The data to display.
        /// </param>
        public TextWindow(string filename, string dataToDisplay)
        {
            this.SaveFileName = filename;
            this.DataToDisplay = dataToDisplay;
            // The command is created before InitializeComponent so that XAML bindings to Save find
            // it when the window loads. The parameterless constructor leaves Save null.
            this.Save = new RacelogicCommand(this.ExecuteSave, this.CanSave);

            this.InitializeComponent();
        }

        #endregion

        #region Properties

        public string DataToDisplay { get; set; }

        private bool IsBusy { get; set; } = false;

        private string SaveFileName { get; set; }

        public ICommand Save { get; private set; }

        #endregion

        #region Methods

        private bool CanSave(object param)
        {
            return !this.IsBusy;
        }

        private void ExecuteSave(object param)
        {
            if (this.CanSave(param))
            {
                // A null, empty or whitespace-only name falls through to the save dialog.
                var canSave = !string.IsNullOrWhiteSpace(this.SaveFileName);
                if (!canSave)
                {
                    var dlg = new SaveFileDialog();

                    // If the dialog is cancelled it returns false, canSave stays false and nothing
                    // is written.
                    if (dlg.ShowDialog().Value)
                    {
                        // Storing the chosen name means later saves reuse it without asking again.
                        this.SaveFileName = dlg.FileName;
                        canSave = true;
                    }
                }

                if (canSave)
                {
                    // While IsBusy is set, CanSave reports false, so the command cannot start
                    // another save.
                    this.IsBusy = true;
                    // StreamWriter replaces any existing file of that name rather than appending
                    // to it.
                    using (TextWriter tw = new StreamWriter(this.SaveFileName))
                    {
                        // WriteLine adds a line break after the text.
                        tw.WriteLine(this.DataToDisplay);
                    }

                    this.IsBusy = false;
                    MessageBox.Show("Saved : " + this.SaveFileName);
                }
            }
        }

        #endregion
    }
}
