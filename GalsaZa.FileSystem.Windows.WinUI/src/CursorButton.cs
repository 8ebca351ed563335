/*
 * A button whose constructor sets its protected cursor to the system hand shape.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace GalsaZa.FileSystem.Windows.WinUI;

public class CursorButton: Button
{
    public CursorButton() : base()
    {
        this.ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}
