using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
namespace LEDController
{
    /// <summary>
    /// Mode of the frame table: DRAW paints cells, EDIT selects them.
    /// </summary>
    public enum TBEditingMode
    {
        NONE,
        DRAW,
        EDIT
    }

}
