/*
 * Help dialog code-behind that only loads its XAML.
 */
using System.Windows;

namespace TivaCUpdater.View
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
