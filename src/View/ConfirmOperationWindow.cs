/*
 * Choices for a copy conflict dialog: replace, cancel or keep both for files; merge or cancel for
 * folders; and whether the window serves a copy or a move.
 */
using System.Windows.Media.Effects;
using System.Windows;
using System.Windows.Controls;
using Elvidor.PopupWnd;

namespace Elvidor.View
{
    public enum CopyOperation
    {
        CopyAndReplace,
        CancelCopy,
        CopyAndRemainBoth,
    }

    public enum FolderCopyOperation
    {
        CombineFolder,
        CancelCopy
    }

    public enum WindowType
    {
        CopyWindow,
        MoveWindow
    }
}
