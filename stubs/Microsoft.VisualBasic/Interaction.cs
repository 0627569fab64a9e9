// Stand-in for the framework's Microsoft.VisualBasic.dll, which Debian's Mono lacks: only the members that UninstallProduct uses.
using System;
using System.Windows.Forms;

namespace Microsoft.VisualBasic
{
    [Flags]
    public enum MsgBoxStyle
    {
        OkOnly = 0,
        OkCancel = 1,
        Critical = 16,
        Question = 32,
        Information = 64
    }

    public enum MsgBoxResult
    {
        Ok = 1,
        Cancel = 2
    }

    public static class Interaction
    {
        public static MsgBoxResult MsgBox(string Prompt, MsgBoxStyle Buttons, string Title)
        {
            // Only the button bits (0x7) and icon bits (0x70) are passed on; the real
            // Interaction.MsgBox also honours the default-button and modality bits, which this
            // stub drops.
            return (MsgBoxResult)MessageBox.Show(Prompt, Title, (MessageBoxButtons)((int)Buttons & 0x7), (MessageBoxIcon)((int)Buttons & 0x70));
        }
    }
}
