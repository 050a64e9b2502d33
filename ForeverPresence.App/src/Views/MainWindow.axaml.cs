using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ForeverPresence.App.ViewModels;
using VelroRo.AutoUpdate;

namespace ForeverPresence.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Tunnel handler runs before the bubbling KeyDown below, so palette keys are consumed here
        // before any focused control or window shortcut sees them.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        KeyDown += OnKeyDown;
        Loaded += OnLoaded;
        PaletteList.PointerReleased += OnPaletteItemPointerReleased;
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only a user-initiated close hides to tray; app exit or other close reasons fall through
        // and really close.
        if (!App.IsExiting && App.Services?.Settings.CloseToTray == true
            && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Any close that isn't cancelled ends the whole app, unless it is already exiting.
        if (!App.IsExiting) App.Exit();
        base.OnClosing(e);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // A window that loaded marks this version healthy for the updater.
        Updater.Current?.MarkHealthy();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        // Palette navigation runs in the tunnel phase so Escape, Enter and the arrows work even while the
        // query box has focus: the box only consumes those keys in its bubble phase, which never fires
        // once we have handled the event here.
        if (vm.Palette.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    vm.Palette.Close();
                    e.Handled = true;
                    break;
                case Key.Down:
                    vm.Palette.MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    vm.Palette.MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    vm.Palette.RunSelected();
                    e.Handled = true;
                    break;
            }
            return;
        }

        // Ctrl+K from anywhere opens the palette.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.K)
        {
            OpenPalette();
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        // While the palette is open, keys it didn't consume (Ctrl+P, Ctrl+L) must not fire window
        // shortcuts behind it.
        if (vm is null || vm.Palette.IsOpen) return;

        // Window-wide bindings. Ctrl+P flips presence from anywhere;
        // Escape returns to the Presence page from anywhere else.
        if (e.Key == Key.Escape && vm.Page != Page.Presence)
        {
            vm.Page = Page.Presence;
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.P)
        {
            vm.PresenceEnabled = !vm.PresenceEnabled;
            e.Handled = true;
        }
        else if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.L)
        {
            vm.CycleThemeCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control)
        {
            switch (e.Key)
            {
                case Key.L:
                    vm.Page = Page.Logs;
                    e.Handled = true;
                    break;
                case Key.OemComma:
                    vm.Page = Page.Settings;
                    e.Handled = true;
                    break;
                case Key.D1:
                    vm.Page = Page.Presence;
                    e.Handled = true;
                    break;
            }
        }
    }

    private void OpenPalette()
    {
        var vm = Vm;
        if (vm is null) return;
        vm.Palette.Open();
        // Deferred so focus and select-all run after opening has taken effect on the palette's
        // visibility.
        Dispatcher.UIThread.Post(() =>
        {
            PaletteBox.Focus();
            PaletteBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void OnPaletteButtonClick(object? sender, RoutedEventArgs e) => OpenPalette();

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Buttons and the toggle own their own clicks; only the bare header initiates a drag.
        if (e.Source is Avalonia.Visual source && (source.FindAncestorOfType<Button>(true) is not null
                                                    || source.FindAncestorOfType<ToggleSwitch>(true) is not null))
        {
            return;
        }
        // Only the left button drags or maximizes.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        // Double click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else
            BeginMoveDrag(e);
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e) => Vm?.Palette.Close();

    private void OnPaletteItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Clicking a result runs it; the keyboard path is Enter, handled in the tunnel phase.
        if (e.Source is Avalonia.Visual source && source.FindAncestorOfType<ListBoxItem>(true) is not null)
            Vm?.Palette.RunSelected();
    }
}
