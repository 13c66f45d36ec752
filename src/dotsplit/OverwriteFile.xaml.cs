/*
 * A small modal dialog shows a file name and waits for one of three buttons. Its dialog result
 * says whether to overwrite the file. OverwriteAllFiles is set true only by the Overwrite all
 * button, so the caller can read it after a true result.
 */
namespace dotsplit {
    using System.Windows;
    
    
    /// <summary>
    /// OverwriteFile
    /// </summary>
    public partial class OverwriteFile : System.Windows.Window {
        
        /// <summary>
        /// FileName is a dependency property so the TextBlock, which binds to it through the
        /// window's name, updates whenever it is set.
        /// </summary>
        public static readonly System.Windows.DependencyProperty FileNameProperty = System.Windows.DependencyProperty.Register("FileName", typeof(string), typeof(dotsplit.OverwriteFile), new System.Windows.UIPropertyMetadata(string.Empty));
        
        public OverwriteFile() {
            InitializeComponent();
            // OverwriteAllFiles is false at the start, so a plain Overwrite or Don't overwrite answer
            // never counts as overwrite all.
            OverwriteAllFiles = false;
        }
        
        /// <summary>
        /// FileName
        /// </summary>
        public string FileName {
            get {
                return ((string)(this.GetValue(dotsplit.OverwriteFile.FileNameProperty)));
            }
            set {
                this.SetValue(dotsplit.OverwriteFile.FileNameProperty, value);
            }
        }
        
        /// <summary>
        /// OverwriteAllFiles
        /// </summary>
        public bool OverwriteAllFiles {
            get;
            set;
        }
        
        private void OverwriteAll_Click(object sender, System.Windows.RoutedEventArgs e) {
            OverwriteAllFiles = true;
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return this value.
            DialogResult = true;
        }
        
        private void Overwrite_Click(object sender, System.Windows.RoutedEventArgs e) {
            DialogResult = true;
        }
        
        private void DontOverwrite_Click(object sender, System.Windows.RoutedEventArgs e) {
            DialogResult = false;
        }
    }
}
