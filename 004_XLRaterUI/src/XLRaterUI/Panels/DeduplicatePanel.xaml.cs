/*
 * Empty panel that only loads its XAML-defined UI.
 */
using System.Windows.Controls;

namespace XLRaterUI.Panels;

public partial class DeduplicatePanel : UserControl
{
    public DeduplicatePanel()
    {
        InitializeComponent();
    }
}
