/*
 * Declares a private nested DropZone enumeration inside the partial MainWindow class.
 */
using Avalonia.Controls;

namespace ZalveRel;

public partial class MainWindow : Window
{
    enum DropZone
    {
        /// <summary>
        /// None is first, so it is the enum's default value.
        /// </summary>
        None,
        Swap,
        Before,
        After,
        Above,
        Below,
    }
}
