using System;

namespace GxSetup {
  /// <summary>
  /// A failure whose message is meant for the user; the start prints it and exits with 1.
  /// </summary>
  internal class UserError : Exception {
    public UserError(string message) : base(message) { }
  }
}
