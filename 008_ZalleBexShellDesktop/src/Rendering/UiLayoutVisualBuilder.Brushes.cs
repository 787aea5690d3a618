/*
 * The shared, frozen brushes and glyph geometries of the rendered pages: text and divider colours,
 * the item quality palette, the check-add list backgrounds, the section switcher and equipment
 * tab colours, and the building grid tile colours.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        private static readonly Brush LabelBrush = CreateFrozenBrush(38, 52, 66);
        private static readonly Brush PanelDividerBrush = CreateFrozenBrush(226, 233, 241);
        private static readonly Brush HintBorderBrush = CreateFrozenBrush(221, 229, 238);
        private static readonly Brush GroupBackgroundBrush = CreateFrozenBrush(250, 252, 255);
        private static readonly Brush GroupBorderBrush = CreateFrozenBrush(218, 227, 237);
        private static readonly Brush BasicFunctionSectionAccentBrush = CreateFrozenBrush(43, 126, 204);
        private static readonly Brush FeatureCardBackgroundBrush = CreateFrozenBrush(255, 255, 255);
        private static readonly Brush FeatureCardHoverBrush = CreateFrozenBrush(243, 248, 254);
        private static readonly Brush InputBackgroundBrush = CreateFrozenBrush(255, 255, 255);
        private static readonly Brush InputBorderBrush = CreateFrozenBrush(205, 216, 228);
        private static readonly Brush HotkeyBackgroundBrush = CreateFrozenBrush(244, 247, 251);
        private static readonly Brush HotkeyBorderBrush = CreateFrozenBrush(205, 216, 228);

        private static readonly Brush QualityCommonBrush = CreateFrozenBrush(112, 122, 134);
        private static readonly Brush QualityWhiteBrush = CreateFrozenBrush(96, 104, 114);
        private static readonly Brush QualityGoodBrush = CreateFrozenBrush(46, 150, 72);
        private static readonly Brush QualityFineBrush = CreateFrozenBrush(36, 112, 214);
        private static readonly Brush QualityEpicBrush = CreateFrozenBrush(142, 68, 204);
        private static readonly Brush QualityOrangeBrush = CreateFrozenBrush(226, 116, 20);
        private static readonly Brush QualityLegendBrush = CreateFrozenBrush(201, 146, 0);
        private static readonly Brush QualityMythBrush = CreateFrozenBrush(212, 48, 48);
        private static readonly Brush QualitySpecialBrush = CreateFrozenBrush(214, 64, 150);
        private static readonly Brush CategoryEarthBrush = CreateFrozenBrush(150, 104, 52);

        private static readonly Brush CategoryCheckAddToolbarDividerBrush = CreateFrozenBrush(226, 233, 241);
        private static readonly Brush CategoryCheckAddFooterCountBrush = CreateFrozenBrush(86, 101, 118);
        private static readonly Brush CategoryCheckAddGroupHeaderBrush = CreateFrozenBrush(86, 101, 118);
        private static readonly Brush CategoryCheckAddDescriptionMetadataBrush = CreateFrozenBrush(86, 101, 118);
        private static readonly Brush CategoryCheckAddItemBackgroundBrush = Brushes.Transparent;
        private static readonly Brush CategoryCheckAddItemHoverBackgroundBrush = CreateFrozenBrush(243, 248, 254);
        private static readonly Brush SelectableItemHoverBackgroundBrush = CreateFrozenBrush(243, 248, 254);
        private static readonly Brush SelectableItemSelectedBackgroundBrush = CreateFrozenBrush(229, 241, 253);
        private static readonly Brush SelectableItemSelectedHoverBackgroundBrush = CreateFrozenBrush(218, 235, 252);
        private static readonly IMultiValueConverter CategoryCheckAddItemBackgroundConverter = new CategoryCheckAddItemBackgroundValueConverter();

        private static readonly Brush CatalogTableCopyDisabledBrush = CreateFrozenBrush(140, 152, 165);
        private static readonly Brush CatalogTableSortActiveBrush = CreateFrozenBrush(43, 126, 204);
        private static readonly Brush CatalogTableSortIdleBrush = CreateFrozenBrush(160, 172, 186);
        private static readonly Geometry CatalogTableSortUpGeometry = CreateFrozenGeometry("M 0,5 L 4,0 L 8,5 Z");
        private static readonly Geometry CatalogTableSortDownGeometry = CreateFrozenGeometry("M 0,0 L 8,0 L 4,5 Z");

        private static readonly Brush SectionSwitcherHeaderBackgroundBrush = CreateFrozenBrush(255, 255, 255);
        private static readonly Brush SectionSwitcherHeaderBorderBrush = CreateFrozenBrush(218, 227, 237);
        private static readonly Brush SectionSwitcherHeaderForegroundBrush = CreateFrozenBrush(62, 79, 96);
        private static readonly Brush SectionSwitcherHeaderSelectedBackgroundBrush = CreateFrozenBrush(229, 241, 253);
        private static readonly Brush SectionSwitcherHeaderSelectedBorderBrush = CreateFrozenBrush(43, 126, 204);
        private static readonly Brush SectionSwitcherHeaderSelectedForegroundBrush = CreateFrozenBrush(24, 98, 170);
        private static readonly Brush EquipmentEditorTabForegroundBrush = CreateFrozenBrush(62, 79, 96);
        private static readonly Brush EquipmentEditorTabStripBackgroundBrush = CreateFrozenBrush(244, 247, 251);
        private static readonly Brush EquipmentEditorTabStripBorderBrush = CreateFrozenBrush(218, 227, 237);

        private static readonly Brush BuildingGridTextBrush = CreateFrozenBrush(38, 52, 66);
        private static readonly Brush BuildingGridSubtleTextBrush = CreateFrozenBrush(112, 122, 134);
        private static readonly Brush BuildingGridBlockedBrush = CreateFrozenBrush(241, 243, 246);
        private static readonly Brush BuildingGridBlockedBorderBrush = CreateFrozenBrush(221, 226, 232);
        private static readonly Brush BuildingGridEmptyBrush = CreateFrozenBrush(250, 252, 255);
        private static readonly Brush BuildingGridBuildingBrush = CreateFrozenBrush(236, 245, 255);
        private static readonly Brush BuildingGridBuildingBorderBrush = CreateFrozenBrush(166, 200, 236);

        private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        private static Geometry CreateFrozenGeometry(string pathData)
        {
            var geometry = Geometry.Parse(pathData);
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Picks a check-add row background from (IsSelected, IsMouseOver, IsGroupHeader): headers
        /// stay plain, selected rows take the selected brush, hovered rows the hover brush.
        /// </summary>
        private sealed class CategoryCheckAddItemBackgroundValueConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var isSelected = values?.Length > 0 && values[0] is true;
                var isMouseOver = values?.Length > 1 && values[1] is true;
                var isGroupHeader = values?.Length > 2 && values[2] is true;
                if (isGroupHeader)
                {
                    return CategoryCheckAddItemBackgroundBrush;
                }

                if (isSelected)
                {
                    return isMouseOver ? SelectableItemSelectedHoverBackgroundBrush : SelectableItemSelectedBackgroundBrush;
                }

                return isMouseOver ? CategoryCheckAddItemHoverBackgroundBrush : CategoryCheckAddItemBackgroundBrush;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
