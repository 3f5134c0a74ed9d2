/*
 * Shows an exception in a message box: ApplicationException and its subclasses show only the
 * message with an information icon, while anything else also shows the stack trace with an error
 * icon.
 */
using System;
using System.Windows.Forms;


namespace App.Errors
{
	class ErrorReporter
	{
		internal static void ShowError(Exception error) {
			if (error.GetType() == typeof(ApplicationException) || error.GetType().IsSubclassOf(typeof(ApplicationException))) {
				MessageBox.Show(error.Message, Resources.StringTable.jg(0), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else {
				MessageBox.Show(error.Message + Resources.StringTable.jg(14) + error.StackTrace, Resources.StringTable.jg(26), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

	}
}
