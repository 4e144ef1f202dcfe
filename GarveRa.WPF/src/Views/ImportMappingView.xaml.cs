using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using GarveRa.WPF.Models;
using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Views
{
    public partial class ImportMappingView : UserControl
    {
        // Each card's ToggleButton is checked and unchecked once after the card has loaded, so
        // its expanded template is instantiated before the user opens it. Cards that load while
        // the page is still loading are queued and warmed once loading has finished.
        private bool _isWarmingUp;
        /// <summary>
        /// Keyed by item rather than by card, so a card recycled for an already warmed item is
        /// skipped and an item is never warmed twice.
        /// </summary>
        private readonly HashSet<object> _warmedItems = new();
        /// <summary>
        /// Holds cards that loaded while the ViewModel reported IsLoading; emptied on every flush.
        /// </summary>
        private readonly List<Border> _deferredWarmupCards = new();
        /// <summary>
        /// Counts warm-ups queued on the dispatcher but not yet run; IsPreparingUi is cleared when
        /// it reaches zero.
        /// </summary>
        private int _pendingWarmups;
        private ImportMappingViewModel? _vm;

        public ImportMappingView()
        {
            InitializeComponent();

            // Follow the ViewModel whenever the data context changes.
            DataContextChanged += OnDataContextChanged;

            // Stop listening to the ViewModel once the view is unloaded.
            Unloaded += OnUnloaded;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach from the previous ViewModel first so a replaced data context stops raising
            // into this view.
            if (_vm != null)
                _vm.PropertyChanged -= OnVmPropertyChanged;

            _vm = e.NewValue as ImportMappingViewModel;

            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;

                // A ViewModel that has already finished loading will not raise another
                // IsLoading change, so warm up any queued cards right away.
                if (!_vm.IsLoading)
                    FlushDeferredWarmups();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
                _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ImportMappingViewModel.IsLoading) &&
                _vm is { IsLoading: false })
            {
                // Cards that loaded while the page was still loading were queued; warm them now.
                FlushDeferredWarmups();
            }
        }

        private void MappingCard_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Border card || card.DataContext == null)
                return;

            // An item already warmed needs nothing more, even when a new card is loaded for it.
            if (_warmedItems.Contains(card.DataContext))
                return;

            // Loaded can fire more than once for the same card, so it is queued at most once.
            if (!_deferredWarmupCards.Contains(card))
                _deferredWarmupCards.Add(card);

            // Warm up immediately unless the page is still loading.
            if (_vm is not { IsLoading: true })
                FlushDeferredWarmups();
        }

        private void FlushDeferredWarmups()
        {
            if (_deferredWarmupCards.Count == 0)
                return;

            // Cards unloaded or rebound to a warmed item since they were queued are dropped here.
            var toWarm = _deferredWarmupCards
                .Where(c => c.IsLoaded && c.DataContext != null && !_warmedItems.Contains(c.DataContext))
                .ToList();
            // Cleared before scheduling so cards that load during the warm-up start a fresh queue.
            _deferredWarmupCards.Clear();

            if (toWarm.Count == 0)
                return;

            // Set once per flush; WarmUpCard clears it after the last queued card finishes.
            if (_vm is not { IsPreparingUi: true })
                _vm?.IsPreparingUi = true;

            foreach (var card in toWarm)
            {
                // Marked warmed when scheduled, not when done, so a second flush before the tick
                // runs does not queue it again.
                _warmedItems.Add(card.DataContext);
                _pendingWarmups++;

                // Each card warms in its own dispatcher tick.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () => WarmUpCard(card, _vm));
            }
        }

        private void WarmUpCard(Border card, ImportMappingViewModel? vm)
        {
            // Suppresses FileToggle_Checked while the toggle is flipped programmatically.
            _isWarmingUp = true;
            try
            {
                // The card may have been unloaded between scheduling and this tick; the finally
                // block still counts it as done.
                if (!card.IsLoaded)
                    return;

                // Toggle the card's expander once so its expanded template is built and laid out.
                var toggle = FindDescendant<ToggleButton>(card);
                if (toggle == null)
                    return;

                var sw = Stopwatch.StartNew();
                toggle.IsChecked = true;
                // UpdateLayout forces the expanded content to measure and arrange now instead of
                // on a later pass.
                card.UpdateLayout();
                // Collapsed again so the user still sees the card closed after warming.
                toggle.IsChecked = false;
                card.UpdateLayout();
                sw.Stop();

            }
            finally
            {
                _isWarmingUp = false;
                _pendingWarmups--;
                // Clamped at zero so a stray extra decrement cannot leave the count negative and
                // keep IsPreparingUi set.
                if (_pendingWarmups <= 0)
                {
                    _pendingWarmups = 0;
                    if (vm != null)
                        vm.IsPreparingUi = false;
                }
            }
        }

        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root is T match)
                return match;

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var result = FindDescendant<T>(VisualTreeHelper.GetChild(root, i));
                if (result != null)
                    return result;
            }

            return null;
        }

        private void FileToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Programmatic toggles from the warm-up are ignored.
            if (_isWarmingUp)
                return;
            if (sender is not ToggleButton toggle)
                return;

            var checkedSw = Stopwatch.StartNew();
            var dispatcher = toggle.Dispatcher;
            // Queued at falling priorities so the ContextIdle stop runs only after render, loaded
            // and background work from the expand is done.
            dispatcher.BeginInvoke(DispatcherPriority.Render, () => { });
            dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => { });
            dispatcher.BeginInvoke(DispatcherPriority.Background, () => { });
            dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => checkedSw.Stop());
        }

        private void MappingGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not RadGridView grid)
                return;

            var cell = FindComboBoxCellFromClick(grid, e);
            if (cell == null || cell.IsInEditMode)
                return;

            // Defer the edit activation so the grid's default click handling (row focus, etc.) completes first.
            // Input priority runs after the grid has handled the click but before idle work, so
            // editing starts promptly.
            cell.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                // The grid may have entered edit mode on its own before this ran.
                if (cell.IsInEditMode)
                    return;

                var item = cell.DataContext;
                if (item != null)
                    grid.SelectedItem = item;

                // The cell has to be current before BeginEdit acts on it.
                cell.IsCurrent = true;
                cell.BeginEdit();
            });
        }

        private static GridViewCell? FindComboBoxCellFromClick(RadGridView grid, MouseButtonEventArgs e)
        {
            var point = e.GetPosition(grid);
            var hit = VisualTreeHelper.HitTest(grid, point);
            // If the hit test finds nothing, fall back to the element that raised the event.
            if (hit?.VisualHit is not DependencyObject source)
                source = e.OriginalSource as DependencyObject;

            if (source == null)
                return null;
            var cell = FindAncestor<GridViewCell>(source);

            if (cell?.Column is GridViewComboBoxColumn)
                return cell;

            // This column is a plain data column, so only clicks that land inside its combo box
            // start an edit.
            if (cell?.Column is GridViewDataColumn dataColumn &&
                string.Equals(dataColumn.UniqueName, "SharePointFieldColumn", StringComparison.Ordinal))
            {
                var comboBox = FindAncestor<RadComboBox>(source);
                if (comboBox == null)
                    return null;

                return cell;
            }

            return null;
        }

        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private void MappingGrid_PreparedCellForEdit(object? sender, GridViewPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not RadComboBox comboBox)
                return;

            // Deferred because the editor is not yet in the visual tree when this event is raised.
            comboBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => comboBox.IsDropDownOpen = true);
        }
    }
}
