/*
 * Three thumb states: Unselected, Up and Down.
 */
using System.Windows.Controls;
using System.Windows;

namespace UserDialogs
{
    internal enum ThumbState
    {
        Unselected,
        Up,
        Down
    }
}
