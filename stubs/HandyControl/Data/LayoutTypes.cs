/*
 * Stand-in for HandyControl.Data.LinearLayout and TitlePlacementType from the HandyControl package:
 * how a ButtonGroup lays out its buttons and where TitleElement puts a control's title.
 */
namespace HandyControl.Data;

/// <summary>
/// Uniform gives every button an equal share of the group; Stack sizes each button to its content.
/// </summary>
public enum LinearLayout
{
    Uniform,
    Stack
}

public enum TitlePlacementType
{
    Left,
    Top
}
