/*
 * Builds a navigation sidebar from a ListBox and two footer buttons, driven by three dependency
 * properties. ItemsSource is handed straight to the inner list, and SelectedItem is mirrored both
 * ways between the property and the list. A suppression flag stops a selection set from code from
 * being written back into the property it came from. Every list selection change is re-raised as
 * the card's own SelectionChanged event, and the two footer clicks are re-raised as LibraryClicked
 * and SettingsClicked with the original routed arguments. Footer visibility and the settings
 * button's text, icon and automation id are set by method calls, not bindings.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZalleBex.Shell.Desktop.Controls
{
    public partial class ProductSidebarCard : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(ProductSidebarCard),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Binds two-way by default, so a Binding on SelectedItem that sets no Mode still receives
        /// the picks a user makes in the list.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(
                nameof(SelectedItem),
                typeof(object),
                typeof(ProductSidebarCard),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedItemChanged));

        public static readonly DependencyProperty HasSettingsUnreadProperty =
            DependencyProperty.Register(
                nameof(HasSettingsUnread),
                typeof(bool),
                typeof(ProductSidebarCard),
                new PropertyMetadata(false, OnHasSettingsUnreadChanged));

        /// <summary>
        /// True only while SetSelectedItem assigns to the inner list, so the SelectionChanged that
        /// the assignment raises does not write the same value back into SelectedItemProperty.
        /// </summary>
        private bool suppressSelectionUpdates;

        public ProductSidebarCard()
        {
            InitializeComponent();
            // Icons are resolved once here, and SetSettingsButtonPresentation may later replace
            // the settings icon.
            LibraryIconPath.Data = ShellNavigationIconRegistry.ResolveIcon("LibraryBig");
            SettingsIconPath.Data = ShellNavigationIconRegistry.ResolveIcon("Settings");
        }

        public event SelectionChangedEventHandler SelectionChanged;

        public event RoutedEventHandler LibraryClicked;

        public event RoutedEventHandler SettingsClicked;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public bool HasSettingsUnread
        {
            get => (bool)GetValue(HasSettingsUnreadProperty);
            set => SetValue(HasSettingsUnreadProperty, value);
        }

        /// <summary>
        /// The border line is hidden along with the buttons when both are hidden. For example,
        /// (false, false) collapses FooterBorder, while (false, true) keeps it and shows only the
        /// settings button.
        /// </summary>
        public void SetFooterButtonsVisible(bool libraryVisible, bool settingsVisible)
        {
            LibraryButton.Visibility = libraryVisible ? Visibility.Visible : Visibility.Collapsed;
            SettingsButton.Visibility = settingsVisible ? Visibility.Visible : Visibility.Collapsed;
            FooterBorder.Visibility = libraryVisible || settingsVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Each blank or whitespace argument falls back to the markup's default label, the Settings
        /// icon key or the SettingsButton automation id. Any other value is trimmed before use.
        /// </summary>
        public void SetSettingsButtonPresentation(string title, string iconKey, string automationId)
        {
            SettingsButtonTextBlock.Text = string.IsNullOrWhiteSpace(title) ? "设置" : title.Trim();
            SettingsIconPath.Data = ShellNavigationIconRegistry.ResolveIcon(
                string.IsNullOrWhiteSpace(iconKey) ? "Settings" : iconKey.Trim());
            AutomationProperties.SetAutomationId(
                SettingsButton,
                string.IsNullOrWhiteSpace(automationId) ? "SettingsButton" : automationId.Trim());
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProductSidebarCard card)
            {
                // Passed through unchanged, so the list always shows whatever collection the
                // property holds, and null empties it.
                card.NavigationListBox.ItemsSource = e.NewValue as IEnumerable;
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProductSidebarCard card)
            {
                card.SetSelectedItem(e.NewValue);
            }
        }

        private static void OnHasSettingsUnreadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProductSidebarCard card)
            {
                // Shows the red dot only when the new value is true.
                card.SettingsUnreadDot.Visibility = e.NewValue is bool visible && visible
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Raises the flag around the assignment so that NavigationListBox_OnSelectionChanged
        /// treats the change as coming from code.
        /// </summary>
        private void SetSelectedItem(object value)
        {
            suppressSelectionUpdates = true;
            NavigationListBox.SelectedItem = value;
            suppressSelectionUpdates = false;
        }

        /// <summary>
        /// A user's pick is stored with SetCurrentValue, which changes SelectedItemProperty without
        /// replacing a binding set on it. That change runs SetSelectedItem with the value the list
        /// already holds. SelectionChanged is raised for both user and code-driven changes.
        /// </summary>
        private void NavigationListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!suppressSelectionUpdates)
            {
                SetCurrentValue(SelectedItemProperty, NavigationListBox.SelectedItem);
            }

            SelectionChanged?.Invoke(this, e);
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            SettingsClicked?.Invoke(this, e);
        }

        private void LibraryButton_OnClick(object sender, RoutedEventArgs e)
        {
            LibraryClicked?.Invoke(this, e);
        }
    }
}
