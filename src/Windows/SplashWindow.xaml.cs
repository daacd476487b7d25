using System.Windows;
using System.Windows.Controls;

namespace Solraro.App.Windows
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Finestra di splash minimal con logo e testo "Solraro OCR" su sfondo pieno.
        /// </summary>
        public SplashWindow()
        {
            // The image and text come entirely from the XAML; this class has no behavior of its
            // own.
            InitializeComponent();
        }
    }
}
