using Avalonia.Controls;

namespace ForeverPresence.App.Views;

public partial class PresencePage : UserControl
{
    public PresencePage()
    {
        // Builds the XAML tree, whose compiled bindings expect a PresenceViewModel DataContext.
        InitializeComponent();
    }
}
