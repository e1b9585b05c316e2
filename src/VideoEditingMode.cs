/*
 * One enum of video editing modes; NONE, as value zero, is the default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Interop;
namespace LEDController
{
    public enum VideoEditingMode
    {
        NONE,
        DRAW,
        EDIT
    }

}
