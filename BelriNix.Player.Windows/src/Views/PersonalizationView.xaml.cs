/*
 * WPF user control code-behind whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace BelriNix.Player.Windows.Views
{
    public partial class PersonalizationView : UserControl
    {
        public PersonalizationView()
        {
            InitializeComponent();
        }
    }
}
