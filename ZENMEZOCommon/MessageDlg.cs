/*
 * Thin wrappers over MessageBox.Show; each fixes the caption, icon and buttons, so callers pass
 * only the text.
 */
namespace ZENMEZO.Common
{
using System.Windows.Forms;

// The program's message boxes.
public static class MessageDlg
{
	public static void ShowMessage(string Msg)
	{
		MessageBox.Show(Msg, "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
	}

	public static void ShowErrorMsg(string Msg)
	{
		MessageBox.Show(Msg, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
	}

	public static DialogResult ShowQuestion(string Msg)
	{
		// Yes is the default button; callers compare the result with DialogResult.Yes.
		return MessageBox.Show(Msg, "Frage", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
	}
}
}
