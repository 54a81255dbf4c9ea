/*
 * Keeps a TCP connection to the terminal whose host comes from the WifiSrvADD setting, decides
 * when to drop or reopen it by pinging that host, and turns the terminal's byte stream into text
 * frames. connectionManager is meant to be called repeatedly: it needs five failed pings in a row
 * to close the link and five successful ones to open a new client, and pingStatus holds the result
 * that IsConnected reports. thradStart runs binding on a background thread, which reads from the
 * same client and queues each line that starts with { and has a C two bytes later. getFrame and
 * getBufNum read that queue from the caller's thread. Each send method builds one JSON Command
 * object as an ASCII string and hands it to sendPacket. The client must exist before thradStart is
 * called, because binding ends at its first receive when there is none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Threading;
using System.Configuration;
namespace Udiag
{
    /// <summary>
    /// Holds one TCP client to the terminal at the configured address on port 5000, a background thread
    /// that splits the incoming byte stream into line-delimited frames, and one sender method per
    /// JSON command.
    /// </summary>
    public class socket
    {
        /// <summary>
        /// Port used both for the outgoing client connection and for the listener field.
        /// </summary>
        const Int16 nPortListen = 5000;
        /// <summary>
        /// Read once when the type is first used; it is both the ping target and the host the
        /// client connects to.
        /// </summary>
        static string WifiSrvADD = ConfigurationManager.AppSettings["WifiSrvADD"];
        static byte[] ipAd = { 192, 168, 51, 50 };
        static IPAddress ip = new IPAddress(ipAd);
        TcpListener listener = new TcpListener(ip, nPortListen);

        /// <summary>
        /// Byte count of the latest Receive, written by the receive thread and reset to 0 by
        /// getbuffer.
        /// </summary>
        private int lenOfRcv;

        /// <summary>
        /// One Receive call reads at most this many bytes; longer bursts arrive over several loop
        /// passes.
        /// </summary>
        byte[] rcvBuff = new byte[40000];
        // The receive thread fills the queue and the UI thread empties it, so it is synchronized.
        Queue rcvframe = Queue.Synchronized(new Queue(2000));

        /// <summary>
        /// Starts at 0, so binding's first loop pass only sets it to 1 and the first Receive
        /// happens on the second pass.
        /// </summary>
        private int socLevel;
        private byte[] res = new byte[4];
        TcpClient Nclient;

        /// <summary>
        /// Counter that gates connectionManager's ping check; binding resets it to 0 whenever data
        /// arrives, which postpones the next check.
        /// </summary>
        private int pinginTime;
        /// <summary>
        /// Consecutive ping failures and successes; each resets the other, which gives the
        /// five-in-a-row hysteresis in connectionManager.
        /// </summary>
        private int pingCntFail;
        private int pingCntSuccess;
        System.Windows.Forms.Timer tim = new System.Windows.Forms.Timer();
        Ping myPing = new Ping();

        ListBox list;
        /// <summary>
        /// pingStatus is the link state connectionManager decides on; frameBuff holds the frame
        /// being assembled, one char per received byte.
        /// </summary>
        bool pingStatus; char[] frameBuff = new char[2000];
        Thread trd;
        public void setList(ListBox l)
        {
            list = l;
        }
        public bool connectionManager()
        {
            // The counter grows by one on each call unless its value happens to equal the clock's
            // current second (0 to 59), so the check below runs roughly once every nine calls.
            if (pinginTime != DateTime.Now.Second)
                pinginTime++;
            PingReply reply;
            if (pinginTime > 8)
            {
                try
                {
                    // While the client reports Connected the method returns true without pinging;
                    // a null client throws here and the catch lets the ping path run.
                    if (Nclient.Connected)
                    {
                        pingStatus = true;
                        return true;
                    }
                }
                catch { }

                try
                {
                    // The ping times out after 10 ms; if Send itself throws, the call reports
                    // false without changing any counter.
                    reply = myPing.Send(WifiSrvADD, 10);
                }
                catch
                {
                    return false;
                }
                pinginTime = 0;

                if (pingStatus)
                {

                    if (reply.Status != IPStatus.Success)
                    {
                        pingCntFail++;
                        pingCntSuccess = 0;
                        // With pingCntFail > 4, the fifth failed ping in a row closes the client
                        // and stops the receive thread.
                        if (pingCntFail > 4)
                        {
                            pingStatus = false;
                            pingCntSuccess = 0;
                            if (Nclient != null)
                            {
                                try
                                {
                                    // If any of these calls throws, the catch falls through to the
                                    // return below, which then yields the false just stored in
                                    // pingStatus.
                                    Nclient.Client.Close();
                                    Nclient.Close();
                                    trd.Abort();
                                    Thread.Sleep(200);
                                    trd = null;
                                    return false;
                                }
                                catch { }
                            }
                        }
                    }
                    else
                        pingCntFail = 0;
                    return pingStatus;
                }
                else
                {
                    if (reply.Status == IPStatus.Success)
                    {
                        pingCntSuccess++;
                        pingCntFail = 0;
                        pinginTime = 0;
                        // After the fifth successful ping in a row a new client is opened.
                        // pingCntSuccess is not reset, so each later successful ping retries until
                        // a connection succeeds.
                        if (pingCntSuccess > 4)
                        {
                            try
                            {
                                // The constructor connects synchronously and throws when the
                                // terminal refuses, which the catch turns into a false return. The
                                // receive thread is not started here; the caller has to call
                                // thradStart.
                                Nclient = new System.Net.Sockets.TcpClient(WifiSrvADD, nPortListen);
                                Thread.Sleep(300);
                                if (Nclient.Connected)
                                {
                                    pingStatus = true;
                                    return true;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            return pingStatus;
        }
        /// <summary>
        /// Reports the client's own Connected flag. With no client yet, the catch logs the method
        /// name to the list box when one was set, and returns false.
        /// </summary>
        public bool getScketStatus()
        {
            try
            {
                if (Nclient.Connected)
                    return true;
            }
            catch
            {
                if (list != null)
                    list.Items.Add("getScketStatus");
                return false;
            }
            return false;
        }
        public void thradStart()
        {
            // Returns while a receive thread is still alive, so this method never starts a second
            // one alongside it.
            if (trd != null && trd.IsAlive == true) { return; }
            trd = new Thread(new ThreadStart(binding));
            trd.IsBackground = true;
            trd.Start();
        }

        private void tim_Tick(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Returns the ping-based state from connectionManager, not the socket's own flag.
        /// </summary>
        public bool IsConnected()
        {
            return pingStatus;
        }
        /* number of frames queued and not yet read */
        public int getBufNum()
        {
            return rcvframe.Count;
        }
        /* get frame from Queued frame */
        public String getFrame()
        {
            // Locking SyncRoot makes the Count check and the Dequeue one step, so another reader
            // cannot empty the queue between them. An empty queue returns null.
            lock (rcvframe.SyncRoot)
            {
                if (rcvframe.Count > 0)
                {
                    return (string)(rcvframe.Dequeue());
                }
            }
            return null;
        }
        /* get the latest chunk from the receive buffer */
        public int getbuffer(out byte[] buf)
        {
            // lenOfRcv is written by the receive thread; retVal keeps the count read here, and
            // after the copy it is set to 0 so the same chunk is not handed out twice.
            int retVal = lenOfRcv;
            if (retVal <= 0)
            {
                buf = null;
                return 0;
            }

            buf = new byte[lenOfRcv];

            try
            {

                for (int i = 0; i < lenOfRcv; i++)
                {
                    buf[i] = rcvBuff[i];
                }
            }
            catch { }

            lenOfRcv = 0;
            return retVal;
        }
        // this method use for sending it is general 

        public bool sendPacket(byte[] buf)
        {
            // A missing client or a socket error is caught, written to the console and reported as
            // false; the send helpers below ignore that result.
            try
            {
                Nclient.Client.Send(buf, buf.Length, SocketFlags.None);
            }
            catch (Exception e)
            {
                Console.WriteLine("sendPacket , " + e.Message);
                return false;
            }
            return true;
        }
        /* this method for sending enter signal */
        public void sendEnterFrame()
        {

            // The send helpers below differ only in the cstype, ctype, dname and dvalue they place
            // into the same Command object; numbers are written with ToString as decimal text.
            string ms = "{\"Command\":{\"cstype\":\"MFOLSHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"ENTER\",\"dvalue\":\"\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);

            sendPacket(data);
        }

        public void sendEnterFrameInput(int sel)
        {
            string ms = "{\"Command\":{\"cstype\":\"GETSTRING\",\"ctype\":\"SCRIPT\",\"dname\":\"ENTER\",\"dvalue\":\"" + sel.ToString() + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendNumberFrame(int value)
        {

            string ms = "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETNUMBER\",\"dvalue\":\"" + value.ToString() + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);

        }
        public void sendESCFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"MFOLSHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"ESC\",\"dvalue\":\"\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendESCConfigFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"ESC\",\"dvalue\":\"\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendESCScriptFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"SCRIPT\",\"ctype\":\"SCRIPT\",\"dname\":\"ESC\",\"dvalue\":\"\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendActFrame(int sel, string name)
        {
            // name and sel go into the JSON as given; only sendSetSta passes its values through
            // jsonEscape.
            string ms = "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"" + name + "\",\"dvalue\":\"" + sel.ToString() + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);


        }
        public void sencodeFrame(string code)
        {
            string ms = "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETCODE\",\"dvalue\":\"" + code + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void senUpketFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"UPKEY\",\"dvalue\":\"255\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendownkeytFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"DOWNKEY\",\"dvalue\":\"255\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendEnterConfigFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"CONFIGEVENT\",\"ctype\":\"SCRIPT\",\"dname\":\"ENTER\",\"dvalue\":\"\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void senpgUpketFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"SCRIPT\",\"ctype\":\"SCRIPT\",\"dname\":\"UPKEY\",\"dvalue\":\"255\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void senpgdownkeytFrame()
        {
            string ms = "{\"Command\":{\"cstype\":\"SCRIPT\",\"ctype\":\"SCRIPT\",\"dname\":\"DOWNKEY\",\"dvalue\":\"255\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendStartPacket(string dName, string lang)
        {
            // The init packet carries the language, the serial taken from dName and fixed model,
            // type and platform values. Encoding.ASCII turns any non-ASCII character in lang or
            // dName into '?'.
            string ms = "{\"Command\":{\"Lang\":\"" + lang + "\",\"Model\":\"MP9411\",\"cstype\":\"INIT\",\"ctype\":\"CMD\",\"dtype\":\"Diagnostics\",\"serial\":\"" + dName + "\",\"platform\":\"winapp\"}}";

            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendDemoState()
        {
            string ms = "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"INIT\",\"dname\":\"SETTING\",\"dvalue\":\"DEMOMODE\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendUpdateState()
        {
            string ms = "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"Update\",\"dname\":\"UPDATE_SYSTEM\",\"dvalue\":\"ACTIVE\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendSetSta(string ssid, string pass)
        {
            // SSID and password are escaped so that a quote or backslash in them cannot end the
            // JSON string early.
            string ms = "{\"Command\":{\"cstype\":\"CMD\",\"ctype\":\"SETSTAWIFI\",\"dname\":\"" + jsonEscape(ssid) + "\",\"dvalue\":\"" + jsonEscape(pass) + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        private static string jsonEscape(string value)
        {
            if (value == null)
                return value;
            // Backslashes are doubled first, then quotes are prefixed; for example a"b\c becomes
            // a\"b\\c. Doing the quotes first would double the backslashes just added to them.
            // Null passes through unchanged.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        public void senNULL()
        { }
        public void sendDate(string date)
        {
            string ms = "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETDATE\",\"dvalue\":\"" + date + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }
        public void sendTime(string time)
        {
            string ms = "{\"Command\":{\"cstype\":\"MESSAGESHOW\",\"ctype\":\"SCRIPT\",\"dname\":\"GETTIME\",\"dvalue\":\"" + time + "\"}}";
            byte[] data = Encoding.ASCII.GetBytes(ms);
            sendPacket(data);
        }

        /// <summary>
        /// These are fields rather than locals, so a frame split across two Receive calls keeps
        /// growing where the previous call left off.
        /// </summary>
        int frameLen = 0;
        bool startFrameFlag = false;

        /* the receive thread: cuts the terminal's byte stream into frames and queues them */
        public void binding()
        {

            while (true)
            {
                if (socLevel == 0)
                { socLevel = 1; }
                else
                {

                    try
                    {
                        if (Nclient.Client != null)
                        {
                            int i = 0;
                            byte checksum = 0;
                            // Receive blocks until data arrives or the socket is closed.
                            lenOfRcv = Nclient.Client.Receive(rcvBuff);
                            // Receive returns 0 once the terminal has closed the connection;
                            // the thread then ends and the queued frames stay.
                            if (lenOfRcv == 0)
                                break;

                            if (lenOfRcv > 0)  // alarm that we've got some new data
                            {
                                // Incoming data counts as proof of a live link, so the ping check
                                // in connectionManager is put off.
                                pinginTime = 0;
                                for (i = 0; i < lenOfRcv; i++)
                                {
                                    if ((rcvBuff[i] == 13) || (rcvBuff[i] == 10))
                                    {
                                        // A CR or LF ends a frame, and a line of 4 characters or
                                        // fewer is dropped. A CRLF pair therefore yields one
                                        // frame, because the LF arrives with frameLen at 0.
                                        if (frameLen > 4)
                                        {
                                            // The string is built from the whole 2000-char buffer,
                                            // so the queued frame is the frame text followed by
                                            // NUL padding; the clearing loop below keeps that
                                            // padding NUL for the next frame.
                                            frameBuff[frameLen] = '\0';
                                            string frame = new string(frameBuff);

                                            startFrameFlag = false;
                                            frameLen = 0;


                                            rcvframe.Enqueue(frame);
                                            for (int k = 0; k < frameBuff.Length; k++)
                                            {
                                                frameBuff[k] = '\0';
                                            }

                                        }
                                        else { frameLen = 0; startFrameFlag = false; }
                                    }
                                    else
                                    {
                                        if (frameLen == 0)
                                        {
                                            // The lookahead stays within this Receive call; if the
                                            // chunk ends within two bytes, third is 0 and no frame
                                            // can start at this byte.
                                            byte third = (i + 2 < lenOfRcv) ? rcvBuff[i + 2] : (byte)0;
                                            // A byte is skipped only when it is not { and its
                                            // third byte is not C. A frame starts only when both
                                            // hold, as in {"C; when just one holds, the byte falls
                                            // through without being stored.
                                            if ((rcvBuff[i] != '{') && third != 'C')
                                                continue;
                                            if ((rcvBuff[i] == '{') && third == 'C')
                                                startFrameFlag = true;
                                        }
                                        if (startFrameFlag == true)
                                        {
                                            // One slot is held back for the terminating NUL, so at
                                            // most 1999 characters fit in a frame.
                                            if (frameLen >= frameBuff.Length - 1)
                                            {
                                                // frame does not fit the buffer; drop it
                                                startFrameFlag = false;
                                                frameLen = 0;
                                                Array.Clear(frameBuff, 0, frameBuff.Length);
                                                continue;
                                            }
                                            frameBuff[frameLen++] = (char)rcvBuff[i];
                                            // checksum is computed per Receive call and is not
                                            // used after the loop.
                                            checksum = (byte)(checksum + rcvBuff[i]);
                                        }
                                    }

                                }
                            }
                        }

                    }
                    catch
                    {
                        // Any receive error drops every queued frame and ends the thread. frameLen,
                        // frameBuff and startFrameFlag are fields, so a partial frame carries over
                        // into the next thread that thradStart starts.
                        rcvframe.Clear();
                        // Leaving the loop ends the thread; it has to be started again with
                        // thradStart.
                        break;

                    }


                }
            }
        }
    }
}
