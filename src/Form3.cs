/*
 * Shows a progress dialog while a background thread carries out one projector transfer over TCP,
 * then reports how it ended. The caller fills the public request buffers, lengths, mode fields and
 * sIPAddress before the form loads. Form3_Load then starts ThreadProc3, which runs Transfer.
 * Transfer picks a mode from nReadorWrite and nAllorEach and issues one or more Request calls,
 * each on a new connection, posting numeric status codes to DisplayIt3 through BeginInvoke.
 * DisplayIt3 updates the label and bar and closes the form on a final code, and Form3_FormClosing
 * turns the stored Module1.nThreadStatus into a message box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MessengerLite
{
	public partial class Form3 : Form
	{
		public Form3()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					if (this.components != null)
					{
						this.components.Dispose();
					}
				}
				finally
				{
					base.Dispose(true);
				}
				return;
			}
			base.Dispose(false);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form3));
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(45, 78);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(35, 12);
			this.label1.TabIndex = 0;
			this.label1.Text = "label1";
			this.label1.UseWaitCursor = true;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(13, 40);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(199, 23);
			this.progressBar1.TabIndex = 1;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(75, 106);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 2;
			this.button1.Text = "Cancel";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// Form3
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(225, 141);
			this.ControlBox = false;
			this.Controls.Add(this.button1);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form3";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "PJMessenger Lite";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form3_FormClosing);
			this.Load += new System.EventHandler(this.Form3_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}


		private void DisplayIt3(int nstat)
		{

			// Codes up to 1000 are results and step labels. 0 to 21 come from Transfer or Request,
			// 100 to 105 name the current step, and 1000 starts the send-all phase. A code that
			// calls Close also triggers Form3_FormClosing.
			if (nstat <= 1000)
			{

				switch (nstat)
				{
				case 1000:
					this.label1.Text = "Sending to ID:" + "Temp" + "...";
					this.progressBar1.Value = 0;
					break;
				case 0:
					this.label1.Text = "Request OK";
					this.Close();
					break;
				case 1:
					this.label1.Text = "Request Illigal";
					this.Close();
					break;
				case 2:
					this.label1.Text = "Projector busy...";
					this.Close();
					break;
				case 3:
					this.label1.Text = "Projector busy...";
					this.Close();
					break;
				case 4:
					this.label1.Text = "No Saved data.";
					this.Close();
					break;
				case 5:
					this.label1.Text = "Message data size is over.";
					this.Close();
					break;
				case 6:
					break;
				case 7:
					break;
				case 8:
					this.label1.Text = "timeout";
					this.Close();
					break;
				case 9:
					this.label1.Text = "Illigal error.";
					this.Close();
					break;
				case 10:
					this.label1.Text = "Complete";
					// 10, 11, 13 and 14 fill the bar to its maximum of 12 before closing.
					this.progressBar1.Value = 12;
					this.Close();
					break;
				case 11:
					this.label1.Text = "Complete";
					this.progressBar1.Value = 12;
					this.Close();
					break;
				// 12 marks the switch from titles to messages in the read-all mode; it sets the
				// bar to 6 and leaves the form open.
				case 12:
					this.label1.Text = "Information Get OK";
					this.progressBar1.Value = 6;
					break;
				case 13:
					this.label1.Text = "Control OK";
					this.progressBar1.Value = 12;
					this.Close();
					break;
				case 14:
					this.label1.Text = "Complete";
					this.progressBar1.Value = 12;
					this.Close();
					break;
				case 15:
					this.label1.Text = "Socket error";
					this.Close();
					break;
				case 16:
					this.label1.Text = "Connection error";
					this.Close();
					break;
				case 17:
					this.label1.Text = "Communication error";
					this.Close();
					break;
				case 18:
					this.label1.Text = "Send error";
					this.Close();
					break;
				case 19:
					this.label1.Text = "Receive error";
					this.Close();
					break;
				case 20:
					break;
				case 21:
					this.label1.Text = "Cancel...";
					this.Close();
					break;
				case 22:
					break;
				case 23:
					break;
				case 24:
					break;
				case 25:
					break;
				case 26:
					break;
				case 27:
					break;
				case 28:
					break;
				case 29:
					break;
				case 30:
					break;
				case 31:
					break;
				case 32:
					break;
				case 33:
					break;
				case 34:
					break;
				case 35:
					break;
				case 36:
					break;
				case 37:
					break;
				case 38:
					break;
				case 39:
					break;
				case 40:
					break;
				case 41:
					break;
				case 42:
					break;
				case 43:
					break;
				case 44:
					break;
				case 45:
					break;
				case 46:
					break;
				case 47:
					break;
				case 48:
					break;
				case 49:
					break;
				case 50:
					break;
				case 51:
					break;
				case 52:
					break;
				case 53:
					break;
				case 54:
					break;
				case 55:
					break;
				case 56:
					break;
				case 57:
					break;
				case 58:
					break;
				case 59:
					break;
				case 60:
					break;
				case 61:
					break;
				case 62:
					break;
				case 63:
					break;
				case 64:
					break;
				case 65:
					break;
				case 66:
					break;
				case 67:
					break;
				case 68:
					break;
				case 69:
					break;
				case 70:
					break;
				case 71:
					break;
				case 72:
					break;
				case 73:
					break;
				case 74:
					break;
				case 75:
					break;
				case 76:
					break;
				case 77:
					break;
				case 78:
					break;
				case 79:
					break;
				case 80:
					break;
				case 81:
					break;
				case 82:
					break;
				case 83:
					break;
				case 84:
					break;
				case 85:
					break;
				case 86:
					break;
				case 87:
					break;
				case 88:
					break;
				case 89:
					break;
				case 90:
					break;
				case 91:
					break;
				case 92:
					break;
				case 93:
					break;
				case 94:
					break;
				case 95:
					break;
				case 96:
					break;
				case 97:
					break;
				case 98:
					break;
				case 99:
					break;
				case 100:
					this.label1.Text = "Sending...";
					break;
				case 101:
					this.label1.Text = "Getting message information...";
					break;
				case 102:
					this.label1.Text = "Getting message...";
					break;
				case 103:
					this.label1.Text = "Controlling...";
					break;
				case 104:
					break;
				case 105:
					this.label1.Text = "Please Wait(Cancel)...";
					break;
				default:
					break;
				}
			}
			else
			{
				int sendId;
				int infoId;
				int messageId;
				// Larger codes add an ID to a phase base: 1001 to 1012 are sends, 2001 to 2012 are
				// title reads and 3001 to 3012 are message reads, and the ID also becomes the bar
				// value. For example, 2005 shows ID 5 and sets the bar to 5. 2000 and 3000 start a
				// phase and reset the bar to 0; other values change nothing.
				if (nstat <= 2012)
				{
					if (nstat < 2001)
					{
						if (nstat >= 1001)
						{
							if (nstat > 1012)
							{
								if (nstat == 2000)
								{
									this.label1.Text = "Getting message information from ID:" + "Temp" + "...";
									this.progressBar1.Value = 0;
								}
							}
							else
							{
								sendId = nstat - 1000;
								this.label1.Text = "Sending to ID:" + sendId + "...";
								this.progressBar1.Value = sendId;
							}
						}
					}
					else
					{
						infoId = nstat - 2000;
						this.label1.Text = "Getting message information from ID:" + infoId + "...";
						this.progressBar1.Value = infoId;
					}
				}
				else
				{
					if (nstat != 3000)
					{
						if (nstat > 3000 && nstat <= 3012)
						{
							messageId = nstat - 3000;
							this.label1.Text = "Getting message from ID:" + messageId + "...";
							this.progressBar1.Value = messageId;
						}
					}
					else
					{
						this.label1.Text = "Getting message from ID:" + "Temp" + "...";
						this.progressBar1.Value = 0;
					}
				}
			}
		}


		private uint convertStringToULONG(string sIP)
		{
			string[] parts;
			int value;
			parts = sIP.Split(".".ToCharArray());

			value = Int16.Parse(parts[0]) * 65536 * 256
				+ Int16.Parse(parts[1]) * 65536
				+ Int16.Parse(parts[2]) * 256
				+ Int16.Parse(parts[3]);

			return (uint)value;
		}

		/// <summary>
		/// The bar runs to 12: DisplayIt3 sets 6 at the mid-point and 12 at Complete.
		/// </summary>
		private void Form3_Load(object sender, EventArgs e)
		{
			this.progressBar1.Maximum = 12;
			// The thread starts in Load, when the window handle exists, which the BeginInvoke
			// calls in PostStatus need.
			Thread thread = new Thread(new ThreadStart(this.ThreadProc3));
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Transfer thread: carries out the mode and posts its final status last, after storing it
		/// for Form3_FormClosing.
		/// </summary>
		private void ThreadProc3()
		{
			int nstat = this.Transfer();
			Module1.nThreadStatus = nstat;
			this.PostStatus(nstat);
		}

		private void PostStatus(int nstat)
		{
			// BeginInvoke queues the call and returns at once, so the transfer never waits on the
			// UI, and codes reach DisplayIt3 in the order they were posted.
			this.BeginInvoke(new Form3.DisplayItDelegate3(this.DisplayIt3), new Object[] { nstat });
		}

		private int Transfer()
		{
			byte[] uchReply;
			int nstat;
			int index;

			// nReadorWrite 2 sends the on/off control request; a result of 0 becomes 13, so the
			// dialog shows Control OK.
			if (this.nReadorWrite == 2)
			{
				this.PostStatus(103);
				nstat = this.Request(this.uchSendDataForOnOff, this.uchSendDataForOnOff.Length, out uchReply);
				return nstat == 0 ? 13 : nstat;
			}
			// A single write returns Request's own result, so success arrives as 0 and DisplayIt3
			// shows Request OK.
			if (this.nReadorWrite == 1 && this.nAllorEach == 1)
			{
				this.PostStatus(100);
				return this.Request(this.uchSendData, this.nlen, out uchReply);
			}
			if (this.nReadorWrite == 1)
			{
				this.PostStatus(1000);

				// Sends each buffer in uchSendDataAll with its length from nlenAll, labelled with
				// the matching ID from nSendNo, and stops at the first failure. When all are sent,
				// the result is 10.
				for (index = 0; index < this.nSendNo.Length; ++index)
				{
					this.PostStatus(1000 + this.nSendNo[index]);
					nstat = this.Request(this.uchSendDataAll[index], this.nlenAll[index], out uchReply);

					if (nstat != 0)
					{
						return nstat;
					}
				}
				return 10;
			}
			// Any other nReadorWrite is a read. The single read fetches the title, then the
			// message, keeping both the raw bytes and the UTF-8 text, and returns 14.
			if (this.nAllorEach == 1)
			{
				this.PostStatus(101);
				nstat = this.Request(this.uchSendDataForTextInfo, this.nleninfo, out this.uchGetTitle);

				if (nstat != 0)
				{
					return nstat;
				}
				this.sGetTitle = Encoding.UTF8.GetString(this.uchGetTitle);
				this.PostStatus(102);
				nstat = this.Request(this.uchSendDataForGet, this.nlenget, out this.uchGetMessage);

				if (nstat != 0)
				{
					return nstat;
				}
				this.sGetMessage = Encoding.UTF8.GetString(this.uchGetMessage);
				return 14;
			}
			// The read-all mode collects up to 12 titles, then up to 12 messages; 0 from both
			// passes becomes 11.
			this.sGetTitleAll = new string[12];
			this.sGetMessageAll = new string[12];
			nstat = this.GetAll(2000, this.uchSendDataForTextInfo, this.nleninfo, this.sGetTitleAll);

			if (nstat != 0)
			{
				return nstat;
			}
			this.PostStatus(12);
			nstat = this.GetAll(3000, this.uchSendDataForGet, this.nlenget, this.sGetMessageAll);
			return nstat == 0 ? 11 : nstat;
		}

		/// <summary>
		/// Asks IDs 1 to 12 in turn; an empty slot (4) leaves its entry empty.
		/// </summary>
		private int GetAll(int nphase, byte[] uchRequest, int nrequestlen, string[] sResult)
		{
			byte[] uchReply;
			int nstat;
			int id;
			this.PostStatus(nphase);

			for (id = 1; id <= 12; ++id)
			{
				this.PostStatus(nphase + id);
				// Byte 1 of the caller's request buffer is overwritten with each ID, so the array
				// holds 12 there after a full pass.
				uchRequest[1] = (byte)id;
				nstat = this.Request(uchRequest, nrequestlen, out uchReply);

				// A status of 4 skips that ID and leaves its entry null. Any other failure ends
				// the whole loop and is returned.
				if (nstat == 0)
				{
					sResult[id - 1] = Encoding.UTF8.GetString(uchReply);
				}
				else if (nstat != 4)
				{
					return nstat;
				}
			}
			return 0;
		}

		/// <summary>
		/// One request on its own connection. Returns 0 with the reply data, the projector's
		/// result code, or the status of what failed.
		/// </summary>
		private int Request(byte[] uchRequest, int nrequestlen, out byte[] uchReply)
		{
			Socket socket;
			MemoryStream stream = new MemoryStream();
			byte[] buffer = new byte[1024];
			int count;
			byte[] uchAll;
			uchReply = null;

			// Cancellation is seen only here, before a connection opens; a request already under
			// way runs until it ends or times out.
			if (this.bCancel)
			{
				return 21;
			}

			try
			{
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			}
			catch (SocketException)
			{
				return 15;
			}

			using (socket)
			{
				// A receive that waits 5000 ms without data fails and is reported as 8.
				socket.ReceiveTimeout = 5000;

				try
				{
					// On a little-endian host, HostToNetworkOrder moves the first octet into the
					// low byte, which is where the IPAddress(long) constructor reads it.
					socket.Connect(new IPAddress((uint)IPAddress.HostToNetworkOrder((int)this.convertStringToULONG(this.sIPAddress))), Module1.nMessagePort);
				}
				catch (SocketException)
				{
					return 16;
				}

				try
				{
					socket.Send(uchRequest, nrequestlen, SocketFlags.None);
					// Shutting down the send side tells the projector the request is complete. The
					// reply is then read until the projector closes its side and Receive returns
					// 0.
					socket.Shutdown(SocketShutdown.Send);
				}
				catch (SocketException)
				{
					return 18;
				}

				try
				{
					while ((count = socket.Receive(buffer)) > 0)
					{
						stream.Write(buffer, 0, count);
					}
				}
				catch (SocketException ex)
				{
					// TimedOut and WouldBlock both map to the timeout status 8; any other receive
					// error maps to 19.
					return ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock ? 8 : 19;
				}
			}

			// The using block disposes the socket on every return inside it. Byte 0 of the reply
			// is the result: 0 means the rest is data, 1 to 5 are returned as they are, and
			// anything above maps to 9. For example, the reply 00 41 42 gives data bytes 41 42 and
			// status 0, while 07 gives 9.
			uchAll = stream.ToArray();

			if (uchAll.Length == 0)
			{
				return 17;
			}
			if (uchAll[0] != 0)
			{
				return uchAll[0] <= 5 ? uchAll[0] : 9;
			}
			uchReply = new byte[uchAll.Length - 1];
			Array.Copy(uchAll, 1, uchReply, 0, uchReply.Length);
			return 0;
		}

		private void Form3_FormClosing(object sender, FormClosingEventArgs e)
		{

			// Runs on each close and reads the status ThreadProc3 stored before posting it.
			// Statuses 0 and 13 show no box; DisplayIt3's label covers them.
			if (Module1.nThreadStatus == 21)
			{
				MessageBox.Show("Cancel is done.", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 14)
			{
				MessageBox.Show("Complete", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 10)
			{
				MessageBox.Show("Complete", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 11)
			{
				MessageBox.Show("Complete", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 1)
			{
				MessageBox.Show("Request error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 4)
			{
				MessageBox.Show("No Saved Data", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 15)
			{
				MessageBox.Show("Socket error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 16)
			{
				MessageBox.Show("Connection error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 17)
			{
				MessageBox.Show("Communication error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 18)
			{
				MessageBox.Show("Send error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 19)
			{
				MessageBox.Show("Receive error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 2)
			{
				MessageBox.Show("Projector busy.", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 3)
			{
				MessageBox.Show("Projector busy.", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 5)
			{
				MessageBox.Show("Message data size is over.", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 8)
			{
				MessageBox.Show("timeout", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
			if (Module1.nThreadStatus == 9)
			{
				MessageBox.Show("Request error", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);

			}
		}

		private void button1_Click(object sender, EventArgs e)
		{
			// Shows the waiting text at once and flags cancellation. The worker notices only when
			// it starts its next Request, which then returns 21 and closes the form.
			this.BeginInvoke(new Form3.DisplayItDelegate3(this.DisplayIt3), new Object[] { 105 });
			this.bCancel = true;
		}
		private delegate void DisplayItDelegate3(int nstat);

		public byte[] uchSendData;
		public byte[] uchSendDataForGet;
		public byte[] uchSendDataForTextInfo;
		public byte[] uchGetMessage;
		public byte[] uchGetTitle;
		public byte[] uchSendDataForOnOff;
		public byte[] uchSendDataForStat;
		public int nlen;
		public int nlenget;
		public int nleninfo;
		public int nlenstat;
		/// <summary>
		/// Mode selectors read by Transfer: nReadorWrite 2 is control, 1 is write and any other
		/// value is read. nAllorEach 1 means a single request; any other value covers all IDs.
		/// </summary>
		public int nReadorWrite;
		public string sGetTitle;
		public string sGetMessage;
		public byte[] uchOptionData;
		public string[] sGetTitleAll;
		public string[] sGetMessageAll;
		/// <summary>
		/// uchSendDataAll, nlenAll and nSendNo are parallel, holding for each entry one buffer, the
		/// length to send and its ID; nSendNo's length gives the count.
		/// </summary>
		public byte[][] uchSendDataAll;
		public int nAllorEach;
		public int[] nlenAll;
		public string sIPAddress;
		public int[] nSendNo;
		/// <summary>
		/// Set on the UI thread by the Cancel button and read by the worker in Request.
		/// </summary>
		public bool bCancel;
		public string sAuthPass;
		public byte[] uchAuthPassArry;
		public int nAuth;
		private Container components;
		private Label label1;
		private ProgressBar progressBar1;
		private Button button1;
	}
}
