using System;
using System.Windows.Forms;

namespace Udiag
{
    public partial class Form1 : Form
    {
        socket sock = new socket();

        public Form1()
        {
            InitializeComponent();
            sock.setList(listBox1);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (sock.connectionManager())
                sock.thradStart();
            while (sock.getBufNum() > 0)
            {
                // Each frame is NUL-padded to 2000 characters.
                listBox1.Items.Add(sock.getFrame().TrimEnd('\0'));
            }
            Text = sock.IsConnected() ? "Udiag - connected" : "Udiag - not connected";
        }
    }
}
