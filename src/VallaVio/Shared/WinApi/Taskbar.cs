using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VallaVio.Shared.WinApi
{
  /// <summary>
  /// Progress shown on the program's taskbar button (ITaskbarList3, Windows 7 and later)
  /// </summary>
  internal static class Taskbar
  {
    public enum ThumbnailProgressState
    {
      NoProgress=0,
      Indeterminate=0x1,
      Normal=0x2
    }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
      // ITaskbarList
      void HrInit();
      void AddTab(IntPtr hwnd);
      void DeleteTab(IntPtr hwnd);
      void ActivateTab(IntPtr hwnd);
      void SetActiveAlt(IntPtr hwnd);

      // ITaskbarList2
      void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

      // ITaskbarList3
      void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
      void SetProgressState(IntPtr hwnd, ThumbnailProgressState state);
    }

    [ComImport, Guid("56fdf344-fd6d-11d0-958a-006097c9a090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList
    {
    }

    private static ITaskbarList3 taskbarList;

    /// <summary>
    /// Where there is no such taskbar (before Windows 7, or not Windows at all) nothing is done
    /// </summary>
    public static void SetTaskbarProgressState(Form form, ThumbnailProgressState state)
    {
      if (Environment.OSVersion.Platform!=PlatformID.Win32NT || Environment.OSVersion.Version<new Version(6, 1))
        return;

      try
      {
        if (taskbarList==null)
        {
          ITaskbarList3 list=(ITaskbarList3)new TaskbarList();
          list.HrInit();
          taskbarList=list;
        }

        taskbarList.SetProgressState(form.Handle, state);
      }
      catch (COMException)
      {
        // no taskbar to show it on, e.g. no shell running
      }
    }
  }
}
