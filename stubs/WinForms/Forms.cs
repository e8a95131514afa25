// A stand-in for the System.Windows.Forms assembly, which does not run off Windows. Tests load it
// in its place only so that desktop types deriving from WinForms types can be loaded; it holds
// just those base types, empty. No WinForms behaviour is stood in for.
namespace System.Windows.Forms;

public interface IWin32Window { IntPtr Handle { get; } }

public class UserControl;
