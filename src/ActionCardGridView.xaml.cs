/*
 * A WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MelreVo
{
    public partial class ActionCardGridView : UserControl
    {
        public ActionCardGridView()
        {
            InitializeComponent();
        }
    }
}
