/*
 * Stand-in for HandyControl.Controls.ComboBox from the HandyControl package: a WPF combo box whose
 * list, while AutoComplete is on and the user types, holds only the items SearchFunc returns for the
 * typed text. It keeps the default ComboBox look.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace HandyControl.Controls;

public class ComboBox : System.Windows.Controls.ComboBox
{
    private bool filtering;

    public ComboBox()
    {
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnEditableTextChanged));
    }

    public bool AutoComplete { get; set; }

    /// <summary>
    /// Takes the items and the typed text and returns the items to show.
    /// </summary>
    public Func<ItemCollection, object, IEnumerable<object>>? SearchFunc { get; set; }

    /// <summary>
    /// The text a selection puts in the box is not a search and leaves the list as it is.
    /// </summary>
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        filtering = true;
        try
        {
            base.OnSelectionChanged(e);
        }
        finally
        {
            filtering = false;
        }
    }

    /// <summary>
    /// Blank text, or text set while the box has no focus, shows the whole list again.
    /// </summary>
    private void OnEditableTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!AutoComplete || SearchFunc is null || filtering)
        {
            return;
        }

        filtering = true;
        try
        {
            Items.Filter = null;
            string text = Text;
            if (IsKeyboardFocusWithin && !string.IsNullOrWhiteSpace(text))
            {
                HashSet<object> matches = new HashSet<object>(SearchFunc(Items, text));
                Items.Filter = item => matches.Contains(item);
            }
        }
        finally
        {
            filtering = false;
        }
    }
}
