using System;
using System.Runtime.InteropServices;

namespace Toolbox.Installer.Common;

/// <summary>
/// A modal Windows task dialog (comctl32 version 6, which the application manifest asks for)
/// with an error icon and a Close button. Links in the text and footer are &lt;a href="..."&gt;
/// tags; extraButtonText is the label that expands extraInformationText.
/// </summary>
public static class NativeTaskDialog
{
  private const int TDF_ENABLE_HYPERLINKS = 0x0001;
  private const int TDF_ALLOW_DIALOG_CANCELLATION = 0x0008;
  private const int TDCBF_CLOSE_BUTTON = 0x0020;
  private const int TDN_HYPERLINK_CLICKED = 3;
  private static readonly IntPtr TD_ERROR_ICON = new(0xFFFE);
  private static readonly IntPtr TD_INFORMATION_ICON = new(0xFFFD);

  /// <summary>
  /// A click on a link runs hyperlinkClickCommand with the link's href.
  /// </summary>
  public static void Show(string title, string text, string? extraButtonText = null, string? extraInformationText = null,
    string? footerText = null, Action<string>? hyperlinkClickCommand = null)
  {
    TaskDialogCallback callback = (_, notification, _, lParam, _) =>
    {
      if (notification == TDN_HYPERLINK_CLICKED)
        hyperlinkClickCommand?.Invoke(Marshal.PtrToStringUni(lParam) ?? "");
      return 0;
    };

    var config = new TASKDIALOGCONFIG
    {
      cbSize = (uint)Marshal.SizeOf<TASKDIALOGCONFIG>(),
      dwFlags = TDF_ENABLE_HYPERLINKS | TDF_ALLOW_DIALOG_CANCELLATION,
      dwCommonButtons = TDCBF_CLOSE_BUTTON,
      pszWindowTitle = title,
      hMainIcon = TD_ERROR_ICON,
      pszContent = text,
      pszExpandedInformation = extraInformationText,
      pszCollapsedControlText = extraButtonText,
      hFooterIcon = TD_INFORMATION_ICON,
      pszFooter = footerText,
      pfCallback = callback,
    };

    var result = TaskDialogIndirect(ref config, out _, out _, out _);
    GC.KeepAlive(callback);
    if (result != 0)
      Marshal.ThrowExceptionForHR(result);
  }

  private delegate int TaskDialogCallback(IntPtr hwnd, int notification, IntPtr wParam, IntPtr lParam, IntPtr refData);

  /// <summary>
  /// commctrl.h packs this structure to 1 byte; all its fields are 4 or 8 bytes long, so 4 gives
  /// the same layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
  private struct TASKDIALOGCONFIG
  {
    public uint cbSize;
    public IntPtr hwndParent;
    public IntPtr hInstance;
    public int dwFlags;
    public int dwCommonButtons;
    public string? pszWindowTitle;
    public IntPtr hMainIcon;
    public string? pszMainInstruction;
    public string? pszContent;
    public uint cButtons;
    public IntPtr pButtons;
    public int nDefaultButton;
    public uint cRadioButtons;
    public IntPtr pRadioButtons;
    public int nDefaultRadioButton;
    public string? pszVerificationText;
    public string? pszExpandedInformation;
    public string? pszExpandedControlText;
    public string? pszCollapsedControlText;
    public IntPtr hFooterIcon;
    public string? pszFooter;
    public TaskDialogCallback? pfCallback;
    public IntPtr lpCallbackData;
    public uint cxWidth;
  }

  [DllImport("comctl32.dll", CharSet = CharSet.Unicode)]
  private static extern int TaskDialogIndirect(ref TASKDIALOGCONFIG pTaskConfig, out int pnButton, out int pnRadioButton,
    [MarshalAs(UnmanagedType.Bool)] out bool pfVerificationFlagChecked);
}
