/*
 * Declares an empty part of the page controller and a marker class that pairs a dynamic catalog
 * item with the time the choice was completed.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Rendering;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaPen = System.Windows.Media.Pen;
using MediaSize = System.Windows.Size;
using MediaTextAlignment = System.Windows.TextAlignment;
using MediaToolTipService = System.Windows.Controls.ToolTipService;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController : IDisposable
{
}

/// <summary>
/// Both properties are get-only and set only in the constructor, so a marker's values cannot be
/// reassigned after it is created.
/// </summary>
internal sealed class WorkspaceSelectionCompletionMarker
{
    /// <summary>
    /// Neither argument is checked: a null record is stored as null, and the DateTime Kind is kept
    /// as given, so the caller must supply a UTC value.
    /// </summary>
    public WorkspaceSelectionCompletionMarker(HostDynamicCatalogItemDto record, DateTime completedAtUtc)
    {
        Record = record;
        CompletedAtUtc = completedAtUtc;
    }

    public HostDynamicCatalogItemDto Record { get; }

    public DateTime CompletedAtUtc { get; }
}
