using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VallaVio.Shared.WinApi
{
  /// <summary>
  /// The non-client area (frame) of a control's window. On Windows it is reached through user32; Mono has no
  /// user32, and its Windows Forms driver (XplatUI) keeps the frame itself, so there the driver is called.
  /// </summary>
  internal class NonClientArea
  {
    public const int WM_NCCALCSIZE=0x0083;
    public const int WM_NCHITTEST=0x0084;
    public const int WM_NCPAINT=0x0085;
    public const int WM_NCMOUSEMOVE=0x00A0;
    public const int WM_NCLBUTTONDOWN=0x00A1;
    public const int WM_NCLBUTTONUP=0x00A2;
    public const int HTCLIENT=1;

    private const int RDW_INVALIDATE=0x0001;
    private const int RDW_FRAME=0x0400;
    private const int SWP_NOSIZE=0x0001;
    private const int SWP_NOMOVE=0x0002;
    private const int SWP_NOZORDER=0x0004;
    private const int SWP_NOACTIVATE=0x0010;
    private const int SWP_FRAMECHANGED=0x0020;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, int flags);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int flags);

    private static readonly Type monoDriver=Type.GetType("Mono.Runtime")!=null
      ? typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI") : null;

    private readonly Control control;

    public NonClientArea(Control control)
    {
      this.control=control;
    }

    /// <summary>
    /// Has the frame painted again
    /// </summary>
    public void Invalidate()
    {
      if (!control.IsHandleCreated)
        return;

      if (monoDriver!=null)
        CallDriver("InvalidateNC", control.Handle);
      else
        RedrawWindow(control.Handle, IntPtr.Zero, IntPtr.Zero, RDW_FRAME|RDW_INVALIDATE);
    }

    /// <summary>
    /// Has the frame measured again (WM_NCCALCSIZE) after its size changed
    /// </summary>
    public void Recalculate()
    {
      if (!control.IsHandleCreated)
        return;

      if (monoDriver!=null)
        CallDriver("RequestNCRecalc", control.Handle);
      else
        SetWindowPos(control.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE|SWP_NOMOVE|SWP_NOZORDER|SWP_NOACTIVATE|SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Answers WM_NCPAINT: paint gets a Graphics whose origin is the window's top left corner
    /// </summary>
    public void Paint(ref Message m, Action<Graphics> paint)
    {
      if (monoDriver!=null)
      {
        object[] args={m, control.Handle, false};
        PaintEventArgs e=(PaintEventArgs)CallDriver("PaintEventStart", args);
        try
        {
          paint(e.Graphics);
        }
        finally
        {
          CallDriver("PaintEventEnd", args[0], control.Handle, false, e);
        }
        return;
      }

      IntPtr dc=GetWindowDC(control.Handle);
      try
      {
        using (Graphics g=Graphics.FromHdc(dc))
          paint(g);
      }
      finally
      {
        ReleaseDC(control.Handle, dc);
      }
    }

    /// <summary>
    /// Takes the frame off the first rectangle of WM_NCCALCSIZE, which becomes the client area
    /// </summary>
    public static void ShrinkClientRect(IntPtr lParam, Padding frame)
    {
      RECT rect=(RECT)Marshal.PtrToStructure(lParam, typeof(RECT));
      rect.Left+=frame.Left;
      rect.Top+=frame.Top;
      rect.Right-=frame.Right;
      rect.Bottom-=frame.Bottom;
      Marshal.StructureToPtr(rect, lParam, false);
    }

    /// <summary>
    /// The screen point of a non-client mouse message
    /// </summary>
    public static Point GetScreenPoint(IntPtr lParam)
    {
      int value=unchecked((int)lParam.ToInt64());
      return new Point((short)(value & 0xFFFF), (short)((value>>16) & 0xFFFF));
    }

    private static object CallDriver(string method, params object[] args)
    {
      return monoDriver.GetMethod(method, BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic).Invoke(null, args);
    }
  }
}
