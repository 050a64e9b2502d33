/*
 * Keeps the log view showing its newest content: it follows whichever LogsViewModel is the
 * DataContext, moves the file text caret to the end when FileTail changes, and scrolls the entry
 * list to added items while Follow is on.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using ForeverPresence.App.ViewModels;

namespace ForeverPresence.App.Views;

public partial class LogsPage : UserControl
{
    private LogsViewModel? _vm;

    public LogsPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooks the previous view model first, so a replaced DataContext no longer drives this
        // page.
        if (_vm != null) { _vm.PropertyChanged -= OnVmPropertyChanged; _vm.Entries.CollectionChanged -= OnEntriesChanged; }
        _vm = DataContext as LogsViewModel;
        if (_vm == null) return;
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.Entries.CollectionChanged += OnEntriesChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The caret is set in a posted Background action, so Text length is read when that action
        // runs.
        if (e.PropertyName == nameof(LogsViewModel.FileTail))
            Dispatcher.UIThread.Post(() => FileText.CaretIndex = FileText.Text?.Length ?? 0, DispatcherPriority.Background);
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_vm is { Follow: true } && e.Action == NotifyCollectionChangedAction.Add)
        {
            var last = e.NewItems;
            // Only the last of the newly added items is scrolled into view.
            if (last != null && last.Count > 0) EntriesList.ScrollIntoView(last[last.Count - 1]!);
        }
    }
}
