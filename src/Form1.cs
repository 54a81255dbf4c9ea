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
            // Once connected, connectionManager keeps returning true, as SocketTests shows, so
            // thradStart is reached on every such tick.
            if (sock.connectionManager())
                sock.thradStart();
            string frame;
            // Drain every queued frame each tick; getFrame returns null once none are left.
            while ((frame = sock.getFrame()) != null)
            {
                // Each frame is NUL-padded to 2000 characters.
                listBox1.Items.Add(frame.TrimEnd('\0'));
            }
            Text = sock.IsConnected() ? "Udiag - connected" : "Udiag - not connected";
        }
    }
}
