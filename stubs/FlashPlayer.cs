// Stand-in for the Flash Player projector (flashplayer.exe): a window that shows the game
// client's URL it was started with, and the player's classic menu with its quality submenu, so
// the launcher can start, read and stop it. It exits when its window closes.
using System;
using System.Drawing;
using System.Windows.Forms;

class FlashPlayer : Form
{
    FlashPlayer(string url)
    {
        Text = "Flash Player";
        ClientSize = new Size(640, 400);
        BackColor = Color.Black;
        var quality = new MenuItem("Qualidade");
        foreach (string q in new[] { "Alta", "Média", "Baixa" })
        {
            var item = new MenuItem(q);
            item.Click += delegate { foreach (MenuItem m in quality.MenuItems) m.Checked = m == item; };
            quality.MenuItems.Add(item);
        }
        Menu = new MainMenu(new[] { new MenuItem("Exibir", new[] { quality }) });
        Controls.Add(new Label
        {
            Text = "Flash Player (substituto)\n\n" + url, ForeColor = Color.White, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, Font = new Font(FontFamily.GenericSansSerif, 11f)
        });
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.Run(new FlashPlayer(args.Length > 0 ? args[0] : "(sem endereço)"));
    }
}
