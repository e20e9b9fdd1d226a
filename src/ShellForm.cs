using System.Windows.Forms;

namespace PeldaNia
{
    // Borderless window shared by the launcher and the game window: the TitleBar draws the
    // caption and handles dragging, minimising and closing.
    internal class ShellForm : Form
    {
        public ShellForm()
        {
            FormBorderStyle = FormBorderStyle.None;
        }
    }
}
