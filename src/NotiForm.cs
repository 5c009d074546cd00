using System.Drawing;
using System.Windows.Forms;

namespace ProFinDatClient2
{
    /// <summary>
    /// A small notice window with a news title and its time.
    /// </summary>
    public class NotiForm : Form
    {
        public NotiForm(string title, string create_at, string link)
        {
            Text = "Thông báo";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(300, 80);
            Controls.Add(new Label { Text = title, Dock = DockStyle.Fill });
            Controls.Add(new Label { Text = create_at, Dock = DockStyle.Bottom });
        }
    }
}
