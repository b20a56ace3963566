/*
 * Builds a fixed-size modal dialog that shows a coloured message above one OK button, centred on
 * its owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace XConsole
{
	public class DlgMsgBox : Form
	{
		// nType 0: an OK button
		public DlgMsgBox(string strText, string strCaption, Color color, int nType)
		{
			Label label = new Label();
			Button buttonOK = new Button();

			label.Text = strText;
			label.ForeColor = color;
			label.SetBounds(12, 12, 376, 60);
			buttonOK.Text = "OK";
			// Giving the button a DialogResult makes a click close the dialog when it is shown
			// with ShowDialog, and AcceptButton lets Enter do the same.
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.SetBounds(160, 80, 80, 26);

			Text = strCaption;
			ClientSize = new Size(400, 118);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			AcceptButton = buttonOK;
			Controls.Add(label);
			Controls.Add(buttonOK);
		}
	}
}
