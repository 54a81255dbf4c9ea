using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Udiag.Tests
{
    /// <summary>
    /// Same collection as MainWindowTests, so these tests never run in parallel with them.
    /// </summary>
    [Collection("port 5000")]
    public class SocketTests
    {
        [Fact]
        public void ConnectionManagerLinksToTheTerminal()
        {
            using (Terminal terminal = new Terminal())
            {
                socket sock = new socket();
                Assert.False(sock.IsConnected());
                // Until keeps calling connectionManager, sleeping 10 ms between tries, until it
                // returns true.
                Assert.True(Terminal.Until(sock.connectionManager, () => Thread.Sleep(10)));
                Assert.True(sock.getScketStatus());
                Assert.True(sock.IsConnected());
                // connectionManager keeps returning true while the link is up.
                Assert.True(sock.connectionManager());
            }
        }

        [Fact]
        public void WithNoConnectionNothingIsSentOrReceived()
        {
            using (ListBox list = new ListBox())
            {
                socket sock = new socket();
                sock.setList(list);
                Assert.False(sock.getScketStatus());
                // getScketStatus logs its own name to the list given to setList.
                Assert.Equal("getScketStatus", list.Items[0]);
                Assert.False(sock.sendPacket(new byte[] { 1 }));
                Assert.Null(sock.getFrame());
                byte[] buf;
                Assert.Equal(0, sock.getbuffer(out buf));
                Assert.Null(buf);
            }
        }

        [Fact]
        public void ReceivedStreamIsCutIntoFrames()
        {
            using (Terminal terminal = new Terminal())
            {
                socket sock = terminal.Link();
                // "{\"C" plus 1996 characters makes 1999, the longest frame kept; longest + "a"
                // makes 2000, which is dropped.
                string longest = "{\"C" + new string('a', 1996);
                // Bytes before {"C are skipped, CR LF ends one frame, a line of 4 characters is
                // dropped, and so is a frame of 2000 characters.
                terminal.Send("xx{\"Command\":1}\r\n{\"C}\n" + longest + "\n" + longest + "a\n");
                // One frame arrives in two sends 200 ms apart and must be joined back together.
                terminal.Send("{\"Command\":\"sp");
                Thread.Sleep(200);
                terminal.Send("lit\"}\n");
                // The three frames are {"Command":1}, longest and the joined split frame.
                Assert.True(Terminal.Until(() => sock.getBufNum() >= 3, () => Thread.Sleep(10)));
                // Sent alone after the first three frames are queued, so the raw buffer checked
                // below holds only this line.
                terminal.Send("{\"Command\":\"last\"}\n");
                Assert.True(Terminal.Until(() => sock.getBufNum() >= 4, () => Thread.Sleep(10)));

                List<string> frames = new List<string>();
                for (string frame = sock.getFrame(); frame != null; frame = sock.getFrame())
                    frames.Add(frame);
                Assert.Equal(new[] { "{\"Command\":1}", longest, "{\"Command\":\"split\"}", "{\"Command\":\"last\"}" },
                    frames.ConvertAll(f => f.TrimEnd('\0')));
                // Every frame comes back padded to exactly 2000 characters.
                Assert.All(frames, f => Assert.Equal(2000, f.Length));

                byte[] buf;
                // "{\"Command\":\"last\"}" is 18 bytes, and the LF makes 19.
                Assert.Equal(19, sock.getbuffer(out buf));
                Assert.Equal("{\"Command\":\"last\"}\n", Encoding.ASCII.GetString(buf));
                // A second call finds the buffer emptied.
                Assert.Equal(0, sock.getbuffer(out buf));
                Assert.Null(buf);

                // Frames read while the receive thread queues more all arrive, in order. Each is 20
                // bytes, so that the 40000-byte chunks end between frames.
                StringBuilder many = new StringBuilder();
                // {"Command": is 11 bytes, then seven digits, then } and LF, making 20 bytes;
                // 20000 frames are 400000 bytes, or ten 40000-byte chunks.
                for (int n = 1000000; n < 1020000; n++)
                    many.Append("{\"Command\":" + n + "}\n");
                // Sending from another thread lets frames be read while the socket is still
                // receiving.
                new Thread(() => terminal.Send(many.ToString())).Start();
                for (int n = 1000000; n < 1020000; n++)
                {
                    string frame = null;
                    // Poll without sleeping, so frames are read as fast as they are queued.
                    Assert.True(Terminal.Until(() => (frame = sock.getFrame()) != null, () => { }));
                    Assert.Equal("{\"Command\":" + n + "}", frame.TrimEnd('\0'));
                }

                // Once the terminal closes the connection, the receive thread ends and does not spin.
                terminal.Shutdown();
                // Give the receive thread time to see the close before CPU time is measured.
                Thread.Sleep(200);
                TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                // Under 500 ms of CPU in one second of sleep shows that no thread is busy-looping.
                Assert.True(Process.GetCurrentProcess().TotalProcessorTime - used < TimeSpan.FromMilliseconds(500));
            }
        }

        [Fact]
        public void EveryCommandReachesTheTerminalByteForByte()
        {
            using (Terminal terminal = new Terminal())
            {
                socket sock = terminal.Link();
                var sent = new List<KeyValuePair<Action, string>>();
                // Commands are recorded first, then each one is run and checked in the order
                // added.
                Action<Action, string> expect = (send, json) => sent.Add(new KeyValuePair<Action, string>(send, json));
                expect(() => sock.sendStartPacket("SN42", "fa"), "{\"Command\":{\"Lang\":\"fa\",\"Model\":\"MP9411\",\"cstype\":\"INIT\",\"ctype\":\"CMD\",\"dtype\":\"Diagnostics\",\"serial\":\"SN42\",\"platform\":\"winapp\"}}");
                expect(sock.sendEnterFrame, "{\"Command\":{\"cstype\":\"MFOLSHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"ENTER\",\"dvalue\":\"\"}}");
                expect(sock.sendESCFrame, "{\"Command\":{\"cstype\":\"MFOLSHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"ESC\",\"dvalue\":\"\"}}");
                expect(sock.sendEnterConfigFrame, "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"ENTER\",\"dvalue\":\"\"}}");
                expect(sock.sendESCConfigFrame, "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"ESC\",\"dvalue\":\"\"}}");
                expect(sock.senUpketFrame, "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"UPKEY\",\"dvalue\":\"255\"}}");
                expect(sock.sendownkeytFrame, "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"DOWNKEY\",\"dvalue\":\"255\"}}");
                expect(sock.senpgUpketFrame, "{\"Command\":{\"cstype\":\"SCRIPT\",\"ctype\":\"SCRIPT\",\"dname\":\"UPKEY\",\"dvalue\":\"255\"}}");
                expect(sock.senpgdownkeytFrame, "{\"Command\":{\"cstype\":\"SCRIPT\",\"ctype\":\"SCRIPT\",\"dname\":\"DOWNKEY\",\"dvalue\":\"255\"}}");
                expect(sock.sendESCScriptFrame, "{\"Command\":{\"cstype\":\"SCRIPT\",\"ctype\":\"SCRIPT\",\"dname\":\"ESC\",\"dvalue\":\"\"}}");
                expect(() => sock.sendEnterFrameInput(3), "{\"Command\":{\"cstype\":\"GETSTRING\",\"ctype\":\"SCRIPT\",\"dname\":\"ENTER\",\"dvalue\":\"3\"}}");
                expect(() => sock.sendNumberFrame(-17), "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETNUMBER\",\"dvalue\":\"-17\"}}");
                expect(() => sock.sencodeFrame("A1B2"), "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETCODE\",\"dvalue\":\"A1B2\"}}");
                expect(() => sock.sendDate("2026/12/13"), "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETDATE\",\"dvalue\":\"2026/12/13\"}}");
                expect(() => sock.sendTime("14:05"), "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETTIME\",\"dvalue\":\"14:05\"}}");
                expect(() => sock.sendActFrame(2, "GETACT"), "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETACT\",\"dvalue\":\"2\"}}");
                expect(sock.sendDemoState, "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"INIT\",\"dname\":\"SETTING\",\"dvalue\":\"DEMOMODE\"}}");
                expect(sock.sendUpdateState, "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"Update\",\"dname\":\"UPDATE_SYSTEM\",\"dvalue\":\"ACTIVE\"}}");
                // The backslash is escaped before the quote; a null value inserts nothing.
                expect(() => sock.sendSetSta("a\"b\\c", "\\\""), "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"SETSTAWIFI\",\"dname\":\"a\\\"b\\\\c\",\"dvalue\":\"\\\\\\\"\"}}");
                expect(() => sock.sendSetSta(null, null), "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"SETSTAWIFI\",\"dname\":\"\",\"dvalue\":\"\"}}");
                // Raw bytes, including NUL, go out unchanged.
                expect(() => Assert.True(sock.sendPacket(new byte[] { 65, 0, 66 })), "A\0B");

                foreach (KeyValuePair<Action, string> pair in sent)
                {
                    pair.Key();
                    // Reading exactly the expected length, with the next command still matching,
                    // shows that nothing is sent between commands.
                    Assert.Equal(pair.Value, terminal.Read(pair.Value.Length));
                }
            }
        }
    }
}
