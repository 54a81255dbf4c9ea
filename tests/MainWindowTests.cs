using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Udiag.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so only one test at a time uses the
    /// terminal.
    /// </summary>
    [Collection("port 5000")]
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowListsFramesFromTheTerminal()
        {
            using (Terminal terminal = new Terminal())
            using (Form1 form = new Form1())
            {
                form.Show();
                ListBox list = form.Controls.OfType<ListBox>().Single();
                // The form's timer connects by itself, so wait until the terminal sees that
                // connection before accepting it.
                Assert.True(Terminal.Until(terminal.Pending, Application.DoEvents));
                terminal.Accept();
                terminal.Send("{\"Command\":{\"cstype\":\"MFOLSHOW\"}}\n");
                Assert.True(Terminal.Until(() => list.Items.Count > 0, Application.DoEvents));
                // The list shows the frame without its newline and without the NUL padding.
                Assert.Equal("{\"Command\":{\"cstype\":\"MFOLSHOW\"}}", list.Items[0]);
                Assert.Equal("Udiag - connected", form.Text);
            }
        }
    }
}
