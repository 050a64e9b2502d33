/*
 * Avalonia user control whose constructor only loads the layout declared in its paired XAML
 * markup.
 */
using Avalonia.Controls;

namespace ForeverPresence.App.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}
