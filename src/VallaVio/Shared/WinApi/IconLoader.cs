using System.Drawing;
using System.Windows.Forms;

namespace VallaVio.Shared.WinApi
{
  internal static class IconLoader
  {
    /// <summary>
    /// The icon of the running program's executable
    /// </summary>
    public static Icon GetApplicationIcon()
    {
      return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    }
  }
}
