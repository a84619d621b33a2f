/*
 * About window whose code only loads its content defined in XAML.
 */
using System.IO.Ports;
using System.Windows;

namespace StokesUI {
    public partial class AboutWindow : Window {
        public AboutWindow() {
            InitializeComponent();
        }
    }
}
