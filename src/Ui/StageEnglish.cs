/*
 * Puts a line of text on a label of the stage's check cards. The lines are the check's own
 * words, which the string catalogue does not carry, so the label shows them as they are.
 */
namespace NorroRia.Ui;

public static class StageEnglish
{
    /// <summary>確かめの札の一行を label に付ける。</summary>
    public static void Attach(Label label, string text) => label.Text = text;
}
