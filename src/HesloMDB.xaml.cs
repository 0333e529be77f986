/*
 * WPF dialog that asks for a password; after ShowDialog returns true, the caller reads it through
 * Heslo.
 */
using System.Windows;
using System.Windows.Controls;

namespace co_zpracování {
    /// <summary>
    /// Interakční logika pro HesloMDB.xaml
    /// </summary>
    public partial class HesloMDB : Window {
        public HesloMDB() {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the password box text as a plain string.
        /// </summary>
        public string Heslo {  get { return pbHeslo.Password; } }

        private void bOK_Click( object sender, RoutedEventArgs e ) {
            // Makes ShowDialog return true, marking OK rather than closing.
            DialogResult = true;
            this.Close();
        }//bOK_Click

    }//class
}
