/*
 * Passes the owner window to configuration-dialog handlers and returns their dialog result, which
 * stays Cancel when no handler sets it.
 */
using System;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.RobotStudio.Documents {
  public sealed class ConfigurationDialogEventArgs : EventArgs {
    internal ConfigurationDialogEventArgs(IWin32Window owner) {
      Owner = owner;
      Result = DialogResult.Cancel;
    }
    public IWin32Window Owner { get; private set; }
    public DialogResult Result { get; set; }
  }
}
