/*
 * Defines small read-only holders for list entries, section switcher parts and affix editor rows,
 * plus a UniformGrid that turns one grid row's component definitions into visuals. The presenter
 * has no content until Builder, Options and a VirtualizedRuntimeGridRow DataContext are all set. A
 * change to any one of these, or to RowGap, clears the row and builds it again from scratch. Each
 * child is built by the outer builder's BuildNode and added in the order the row lists it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using HandyControl.Controls;
using HandyControl.Data;
using ZalleBex.Contracts;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using TextBox = System.Windows.Controls.TextBox;
using Size = System.Windows.Size;

namespace ZalleBex.Shell.Desktop.Rendering {
    internal sealed partial class UiLayoutVisualBuilder {
        private sealed partial class SearchScrollListItemViewModel {
            /// <summary>
            /// Every property is get-only, so an entry cannot change after it is created.
            /// </summary>
            public string DisplayText { get; }
            public string SearchText { get; }
            public bool IsSelected { get; }
        }

        /// <summary>
        /// Pairs the header element with its content element so both can be handed around together.
        /// </summary>
        private sealed class SectionSwitcherVisualParts {
            public SectionSwitcherVisualParts(FrameworkElement header, FrameworkElement content) {
                Header = header;
                Content = content;
            }

            public FrameworkElement Header { get; }
            public FrameworkElement Content { get; }
        }

        /// <summary>
        /// Keeps the controls of one affix row together with the default value it was created with.
        /// </summary>
        private sealed class StaticComposerAffixRowState {
            public StaticComposerAffixRowState(FrameworkElement host, System.Windows.Controls.Button selector, NumericUpDown value, double defaultValue, System.Windows.Controls.Button deleteButton) {
                Host = host;
                Selector = selector;
                Value = value;
                DefaultValue = defaultValue;
                DeleteButton = deleteButton;
            }

            public FrameworkElement Host { get; }
            public System.Windows.Controls.Button Selector { get; }
            public NumericUpDown Value { get; }
            public double DefaultValue { get; }
            public System.Windows.Controls.Button DeleteButton { get; }
        }

        /// <summary>
        /// Wraps the component definitions that share one grid row, and is what the presenter
        /// expects as its DataContext.
        /// </summary>
        private sealed class VirtualizedRuntimeGridRow {
            public VirtualizedRuntimeGridRow(IReadOnlyList<UiComponentDefinition> children) {
                // A null list becomes an empty array, so Rebuild can loop over Children without a
                // null check.
                Children = children ?? Array.Empty<UiComponentDefinition>();
            }

            public IReadOnlyList<UiComponentDefinition> Children { get; }
        }

        public sealed class VirtualizedRuntimeGridRowPresenter : System.Windows.Controls.Primitives.UniformGrid {
            /// <summary>
            /// All three properties share OnBuildPropertyChanged, so setting any of them rebuilds
            /// the row.
            /// </summary>
            public static readonly DependencyProperty BuilderProperty = DependencyProperty.Register(
                nameof(Builder),
                typeof(UiLayoutVisualBuilder),
                typeof(VirtualizedRuntimeGridRowPresenter),
                new PropertyMetadata(null, OnBuildPropertyChanged));

            public static readonly DependencyProperty OptionsProperty = DependencyProperty.Register(
                nameof(Options),
                typeof(UiLayoutVisualBuilderOptions),
                typeof(VirtualizedRuntimeGridRowPresenter),
                new PropertyMetadata(null, OnBuildPropertyChanged));

            public static readonly DependencyProperty RowGapProperty = DependencyProperty.Register(
                nameof(RowGap),
                typeof(double),
                typeof(VirtualizedRuntimeGridRowPresenter),
                new PropertyMetadata(0d, OnBuildPropertyChanged));

            public UiLayoutVisualBuilder Builder {
                get => (UiLayoutVisualBuilder)GetValue(BuilderProperty);
                set => SetValue(BuilderProperty, value);
            }

            public UiLayoutVisualBuilderOptions Options {
                get => (UiLayoutVisualBuilderOptions)GetValue(OptionsProperty);
                set => SetValue(OptionsProperty, value);
            }

            public double RowGap {
                get => (double)GetValue(RowGapProperty);
                set => SetValue(RowGapProperty, value);
            }

            public VirtualizedRuntimeGridRowPresenter() {
                // Rebuilds whenever a new row item is assigned, so a reused presenter never keeps
                // the tiles of its previous row.
                DataContextChanged += (_, __) => Rebuild();
            }

            protected override void OnInitialized(EventArgs e) {
                base.OnInitialized(e);
                // Makes the grid fill the space it is given instead of sizing itself to its
                // content.
                HorizontalAlignment = HorizontalAlignment.Stretch;
                VerticalAlignment = VerticalAlignment.Stretch;
            }

            private static void OnBuildPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) {
                if (dependencyObject is VirtualizedRuntimeGridRowPresenter presenter) {
                    presenter.Rebuild();
                }
            }

            /// <summary>
            /// This can run several times while the properties are still being assigned. Only the
            /// call that finds all three inputs present produces tiles.
            /// </summary>
            private void Rebuild() {
                // Clearing happens before the checks, so a presenter with missing inputs ends up
                // empty rather than showing stale tiles.
                Children.Clear();
                UiLayoutVisualBuilder builder = Builder;
                UiLayoutVisualBuilderOptions options = Options;
                if (builder == null || options == null || DataContext is not VirtualizedRuntimeGridRow source) {
                    return;
                }

                // A Columns value of 0 becomes 1, which forces a single column. A value that is
                // already set, such as 3, is kept unchanged.
                Columns = Math.Max(1, Columns);
                foreach (UiComponentDefinition child in source.Children) {
                    FrameworkElement visual = builder.BuildNode(child, options, false);
                    // Each tile gets BuildingGridTileMinimumHeight as its right margin and RowGap
                    // as its bottom margin. Its left and top margins stay zero.
                    visual.Margin = new Thickness(0d, 0d, UiLayoutVisualBuilder.BuildingGridTileMinimumHeight, RowGap);
                    Children.Add(visual);
                }
            }
        }
    }
}
