/*
 * State shared by the building grid workbench: the map size, its tiles and the selected tile. The
 * page runtime fills it from the selected faction's record; the builder lays the tiles out by
 * display position and gives each tile the brushes and label PrepareBuildingGridTileVisual picks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed class BuildingGridEditorState
    {
        public string CatalogId { get; set; } = string.Empty;

        public string SelectionKey { get; set; } = string.Empty;

        public string EntityName { get; set; } = string.Empty;

        public string StatusMessage { get; set; } = string.Empty;

        public string BlockedTileLabel { get; set; } = "不可建";

        public int MapWidth { get; set; }

        public int MapHeight { get; set; }

        public List<BuildingGridTileState> Tiles { get; set; } = new List<BuildingGridTileState>();

        public int SelectedTileIndex { get; set; } = -1;

        public BuildingGridTileState SelectedTile { get; set; }

        /// <summary>Set by the workbench: restyles the selected tile and rebuilds the inspector.</summary>
        public Action RefreshSelectedTileVisual { get; set; }

        /// <summary>Display rows follow the source rows one to one.</summary>
        public int ToSourceRow(int displayRow)
        {
            return displayRow;
        }
    }

    internal sealed class BuildingGridRowState : INotifyPropertyChanged
    {
        private double height = 30;

        public int Row { get; set; }

        public List<BuildingGridTileState> Tiles { get; set; } = new List<BuildingGridTileState>();

        public double Height
        {
            get => height;
            set
            {
                if (height == value)
                {
                    return;
                }

                height = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Height)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal sealed class BuildingGridTileState : INotifyPropertyChanged
    {
        public int Index { get; set; }

        public int Row { get; set; }

        public int Column { get; set; }

        public int DisplayRow { get; set; }

        public int DisplayColumn { get; set; }

        /// <summary>"blocked", "empty" or "building"; the look of the tile follows it.</summary>
        public string StateKey { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string Detail { get; set; } = string.Empty;

        public int? Level { get; set; }

        /// <summary>The values below are written by PrepareBuildingGridTileVisual and read by the tile template.</summary>
        public string VisualLabel { get; set; } = string.Empty;

        public string LevelText { get; set; } = string.Empty;

        public string AutomationName { get; set; } = string.Empty;

        public Brush Background { get; set; }

        public Brush BorderBrush { get; set; }

        public Thickness BorderThickness { get; set; } = new Thickness(1);

        public Brush Foreground { get; set; }

        public FontWeight NameFontWeight { get; set; } = FontWeights.Normal;

        public bool IsInteractive { get; set; }

        public void NotifyVisualChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal sealed class BuildingGridTileSelectionRequest
    {
        public string CatalogId { get; set; } = string.Empty;

        public string SelectionKey { get; set; } = string.Empty;

        public BuildingGridTileState Tile { get; set; }
    }
}
