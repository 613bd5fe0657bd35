// Stand-in for the game: served as files/Linnenbach.exe. Shows that it started, and in which folder.
using System;
using System.Drawing;
using System.Windows.Forms;

public static class Game
{
    [STAThread]
    public static void Main()
    {
        string text = "Linnenbach City läuft.\nOrdner: " + Environment.CurrentDirectory;
        Console.WriteLine(text);
        var form = new Form { Text = "Linnenbach City", ClientSize = new Size(560, 120) };
        form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(form);
    }
}
