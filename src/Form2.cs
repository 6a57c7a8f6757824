/*
 * Lets the user pick projectors found on the local network and appends them to the saved projector
 * list in PJMessenger.ini. Form2_Load starts a background thread that sends a one-byte UDP request
 * and gathers the replies into the sDisc arrays. The thread hands the count to DisplayIt on the UI
 * thread through BeginInvoke. Module1.nDis is the stop flag: Load sets it to 0, and Add, Cancel
 * and closing set it to 1, then spin until the thread has ended. Add rereads the saved list from
 * the file, appends the selected rows and writes the whole list back.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Net.Sockets;
namespace MessengerLite
{
	public partial class Form2 : Form
	{
		public Form2()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			this.InitializeComponent();

			// Each of the three columns gets a third of the list's client width, rounded down by
			// integer division.
			this.listView1.Columns.Clear();
			this.listView1.Columns.Add("Projector name", this.listView1.ClientRectangle.Width / 3, HorizontalAlignment.Left);
			this.listView1.Columns.Add("IP", this.listView1.ClientRectangle.Width / 3, HorizontalAlignment.Left);
			ColumnHeader columnHeader = new ColumnHeader();
			columnHeader.Text = "MAC";
			columnHeader.Width = this.listView1.ClientRectangle.Width / 3;
			columnHeader.TextAlign = HorizontalAlignment.Left;
			this.listView1.Columns.Add(columnHeader);
			this.listView1.View = View.Details;
			this.listView1.GridLines = true;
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
			this.listView1 = new System.Windows.Forms.ListView();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listView1
			// 
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.Location = new System.Drawing.Point(12, 12);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(393, 147);
			this.listView1.TabIndex = 1;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(103, 178);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 2;
			this.button1.Text = "Add";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(230, 178);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.TabIndex = 3;
			this.button2.Text = "Cancel";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// Form2
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(417, 213);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.listView1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form2";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Discovery";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form2_FormClosing);
			this.Load += new System.EventHandler(this.Form2_Load);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Shows the first npjcnt discovered projectors in the list.
		/// </summary>
		private void DisplayIt(int npjcnt)
		{
			// The list is rebuilt from scratch on each call, so rows stay in discovery order and a
			// count of 0 leaves it empty.
			this.listView1.Items.Clear();
			int index;

			if (npjcnt > 0)
			{
				index = 0;

				do
				{
					ListViewItem item = new ListViewItem();
					item.Text = this.sDiscPjName[index];
					item.SubItems.Add(this.sDiscIPAddr[index]);
					item.SubItems.Add(this.sDiscMacAddr[index]);
					this.listView1.Items.Add(item);
					++index;
				}
				while (index < npjcnt);
			}

			this.listView1.EndUpdate();
		}

		private void button1_Click(object sender, EventArgs e)
		{
			int selectedIndex;
			IEnumerator enumerator;
			int waitCount = 0;
			ListView.SelectedIndexCollection selected = this.listView1.SelectedIndices;

			// button1 has DialogResult OK, so the form tries to close after this handler. With no
			// selection, Form2_FormClosing cancels that close, so the dialog stays open after the
			// message.
			if (selected.Count == 0)
			{
				MessageBox.Show("Plesase Select PROJECTOR.", "PJMessenger Lite", MessageBoxButtons.OK,
					MessageBoxIcon.Exclamation);

			}
			else
			{
				// Reloads the saved list so the new rows are appended after what is in the file
				// now, not after an older copy held in memory.
				this.ReadProjectorListFile();

				// The saved list holds at most 64 projectors; when the selected ones do not all fit,
				// nothing is added or written.
				if (this.m_IpListCnt + selected.Count > 64)
				{
					MessageBox.Show("Maximun PROJECTOR number is " + 64 + ".", "PJMessenger Lite", MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);

				}
				else
				{
					enumerator = selected.GetEnumerator();

					if (enumerator.MoveNext())
					{
						do
						{
							selectedIndex = (int)enumerator.Current;
							// Each selected row is appended at the current end of the list: with 3
							// saved entries and two rows selected, they land at indexes 3 and 4,
							// and m_IpListCnt ends at 5.
							this.sProjectorName[this.m_IpListCnt] = this.listView1.Items[selectedIndex].SubItems[0].Text;
							this.sIPAddr[this.m_IpListCnt] = this.listView1.Items[selectedIndex].SubItems[1].Text;
							this.sMacAddr[this.m_IpListCnt] = this.listView1.Items[selectedIndex].SubItems[2].Text;
							// New entries are saved with Auth set to 1 and an empty password.
							this.sAuth[this.m_IpListCnt] = "1";
							this.sPass[this.m_IpListCnt] = "";
							this.m_IpListCnt = this.m_IpListCnt + 1;
						}
						while (enumerator.MoveNext());
					}

					this.WriteProjectorListFile();
					// Setting nDis to 1 makes ThreadProc leave its loops, and the spin below waits
					// for it to close its socket. The thread only uses BeginInvoke, which does not
					// wait for the UI thread, so it can finish while this thread spins.
					Module1.nDis = 1;

					if (this.tx.IsAlive == true)
					{

						do
						{
							++waitCount;
							//thread関数が終了するまで
							Trace.WriteLine("Add-Wait:" + waitCount);
						}
						while (this.tx.IsAlive == true);
					}
				}
			}
		}
		//ProjectorList
		public void ReadProjectorListFile()
		{
			string iniPath;
			StringBuilder strbld;
			string strWork;
			int count;
			int index;
			// Every call replaces all five arrays with fresh 256-slot arrays, so entries held
			// before are dropped and only the file's contents remain.
			this.sProjectorName = new string[256];
			this.sMacAddr = new string[256];
			this.sIPAddr = new string[256];
			this.sAuth = new string[256];
			this.sPass = new string[256];
			iniPath = Application.StartupPath + "\\" + "PJMessenger.ini";
			strbld = new StringBuilder(256);

			// A missing file and an empty COUNT value both yield a count of 0, so the list starts
			// empty.
			if (File.Exists(iniPath))
			{
				Module1.GetPrivateProfileString("Projector List", "COUNT", "", strbld, strbld.Capacity, iniPath);
				strWork = strbld.ToString();

				if (string.IsNullOrEmpty(strWork))
				{
					strWork = "0";
				}

			}
			else
			{
				strWork = "0";
			}

			// COUNT is parsed as a 16-bit number; text that is not a number makes Convert throw.
			this.m_IpListCnt = (uint)Convert.ToInt16(strWork);
			count = (int)this.m_IpListCnt;
			index = 0;

			if (index < count)
			{
				do
				{
					// Keys in the file are numbered from 1 while the arrays start at 0, so entry 0
					// is read from NAME-1, IP-1 and so on.
					string nameKey = string.Format("NAME-{0}", (index + 1));
					Module1.GetPrivateProfileString("Projector List", nameKey, "", strbld, strbld.Capacity, iniPath);
					// strbld is reused for every key, with its capacity of 256 passed as the size.
					// ToString copies the value out before the next read overwrites the buffer.
					this.sProjectorName[index] = strbld.ToString();
					string ipKey = string.Format("IP-{0}", (index + 1));
					Module1.GetPrivateProfileString("Projector List", ipKey, "", strbld, strbld.Capacity, iniPath);
					this.sIPAddr[index] = strbld.ToString();
					string macKey = string.Format("MAC-{0}", (index + 1));
					Module1.GetPrivateProfileString("Projector List", macKey, "", strbld, strbld.Capacity, iniPath);
					this.sMacAddr[index] = strbld.ToString();
					string authKey = string.Format("Auth-{0}", (index + 1));
					Module1.GetPrivateProfileString("Projector List", authKey, "", strbld, strbld.Capacity, iniPath);
					this.sAuth[index] = strbld.ToString();
					string passKey = string.Format("PASS-{0}", (index + 1));
					Module1.GetPrivateProfileString("Projector List", passKey, "", strbld, strbld.Capacity, iniPath);
					this.sPass[index] = strbld.ToString();

					++index;
				}
				while (index < count);
			}
		}

		//writeProjectorListFile
		public void WriteProjectorListFile()
		{
			string iniPath = Application.StartupPath + "\\" + "PJMessenger.ini";
			// COUNT is written first, then five keys for each entry from index 0 to count-1,
			// numbered from 1 like the keys ReadProjectorListFile reads.
			int count = (int)this.m_IpListCnt;
			string countText = string.Format("{0}", count);
			Module1.WritePrivateProfileString("Projector List", "COUNT", countText, iniPath);
			int index = 0;

			if (index < count)
			{
				do
				{
					string nameKey = string.Format("NAME-{0}", (index + 1));
					Module1.WritePrivateProfileString("Projector List", nameKey, this.sProjectorName[index], iniPath);
					string ipKey = string.Format("IP-{0}", (index + 1));
					Module1.WritePrivateProfileString("Projector List", ipKey, this.sIPAddr[index], iniPath);
					string macKey = string.Format("MAC-{0}", (index + 1));
					Module1.WritePrivateProfileString("Projector List", macKey, this.sMacAddr[index], iniPath);
					string authKey = string.Format("Auth-{0}", (index + 1));
					Module1.WritePrivateProfileString("Projector List", authKey, this.sAuth[index], iniPath);
					string passKey = string.Format("Pass-{0}", (index + 1));
					Module1.WritePrivateProfileString("Projector List", passKey, this.sPass[index], iniPath);
					++index;
				}
				while (index < count);
			}
		}

		private void Form2_Load(object sender, EventArgs e)
		{
			Trace.WriteLine("Load");
			// nDis is reset before the thread starts, since a previous close left it at 1 and the
			// new thread would otherwise leave its loop at once.
			Module1.nDis = 0;
			this.tx = new Thread(new ThreadStart(this.ThreadProc));
			this.tx.IsBackground = true;
			this.tx.Start();

		}

		/// <summary>
		/// Discovery thread: asks for projectors about once a second until nDis is 1, and shows
		/// the list only when it has grown, since DisplayIt clears the user's selection.
		/// </summary>
		private void ThreadProc()
		{
			string iniPath = Application.StartupPath + "\\" + "PJMessenger.ini";
			StringBuilder strbld = new StringBuilder(256);
			byte[] uchReply = new byte[1024];
			int npjcnt = 0;
			int nshown = 0;
			int count;
			DateTime until;
			EndPoint from;
			string sMac;
			this.sDiscPjName = new string[256];
			this.sDiscIPAddr = new string[256];
			this.sDiscMacAddr = new string[256];
			// The target address comes from ADDRESS in the Discovery section and defaults to the
			// limited broadcast address. EnableBroadcast lets SendTo reach a broadcast address.
			Module1.GetPrivateProfileString("Discovery", "ADDRESS", "255.255.255.255", strbld, strbld.Capacity, iniPath);
			IPEndPoint target = new IPEndPoint(IPAddress.Parse(strbld.ToString()), Module1.nDiscoveryPort);
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.EnableBroadcast = true;

			while (Module1.nDis == 0)
			{
				// With no network the request cannot be sent; the thread waits and asks again.
				try
				{
					socket.SendTo(new byte[] { 0x10 }, target);
				}
				catch (SocketException)
				{
				}
				until = DateTime.Now.AddSeconds(1);

				while (Module1.nDis == 0 && DateTime.Now < until)
				{
					// Waits without blocking in the socket: under Mono a blocking receive with a
					// timeout did not return while the UI thread spun on tx.IsAlive.
					if (socket.Available == 0)
					{
						Thread.Sleep(10);
						continue;
					}
					// ReceiveFrom fills from with the sender's address, which becomes the
					// projector's IP.
					from = new IPEndPoint(IPAddress.Any, 0);

					try
					{
						count = socket.ReceiveFrom(uchReply, ref from);
					}
					catch (SocketException)
					{
						continue;
					}

					// A reply must be at least 7 bytes and start with 0x11: byte 0 is that tag,
					// bytes 1 to 6 are the MAC and the rest is the name. Once 256 projectors are
					// held, further replies are dropped because the arrays have 256 slots.
					if (count < 7 || uchReply[0] != 0x11 || npjcnt >= 256)
					{
						continue;
					}
					// The MAC is kept as hyphen-separated hex such as 00-1A-2B-3C-4D-5E, and these
					// strings are what the repeat check compares.
					sMac = BitConverter.ToString(uchReply, 1, 6);

					// A projector that answers again is listed once, by its MAC.
					if (Array.IndexOf(this.sDiscMacAddr, sMac, 0, npjcnt) < 0)
					{
						this.sDiscMacAddr[npjcnt] = sMac;
						this.sDiscIPAddr[npjcnt] = ((IPEndPoint)from).Address.ToString();
						// The name is the UTF-8 text after the MAC: a 12-byte reply yields a
						// 5-byte name taken from offsets 7 to 11.
						this.sDiscPjName[npjcnt] = Encoding.UTF8.GetString(uchReply, 7, count - 7);
						++npjcnt;
					}
				}

				if (npjcnt > nshown)
				{
					nshown = npjcnt;
					// Slots below npjcnt are filled before this post and are not changed
					// afterwards, so DisplayIt reads complete entries.
					this.BeginInvoke(new DisplayItDelegate(this.DisplayIt), new object[] { npjcnt });
				}
			}

			// Reached only once nDis is 1; this is the end that the handlers spinning on
			// tx.IsAlive wait for.
			socket.Close();
		}

		private void button2_Click(object sender, EventArgs e)
		{
			int waitCount = 0;
			// button2 has DialogResult Cancel, so the form closes after this. FormClosing repeats
			// the stop and finds the thread already ended.
			Module1.nDis = 1;

			if (this.tx.IsAlive == true)
			{

				do
				{
					++waitCount;

					//thread関数が終了するまで
					Trace.WriteLine("Cancel-Wait:" + waitCount);
				}
				while (this.tx.IsAlive == true);
			}
		}

		private void Form2_FormClosing(object sender, FormClosingEventArgs e)
		{

			// Only an OK close is held back: when no row is selected, or when m_IpListCnt is
			// already 64 or more. m_IpListCnt holds the count from the last ReadProjectorListFile
			// plus any rows just added.
			if (this.listView1.SelectedIndices.Count == 0 && this.DialogResult == DialogResult.OK)
			{
				e.Cancel = true;
			}

			if (this.m_IpListCnt >= 64 && this.DialogResult == DialogResult.OK)
			{
				e.Cancel = true;

			}

			int waitCount = 0;
			// The thread is stopped on every close attempt, including one cancelled above, so a
			// dialog kept open no longer takes in replies.
			Module1.nDis = 1;

			if (this.tx.IsAlive == true)
			{

				do
				{
					++waitCount;

					//thread関数が終了するまで
					Trace.WriteLine("Closing-Wait:" + waitCount);
				}
				while (this.tx.IsAlive == true);
			}
		}
		private delegate void DisplayItDelegate(int npjcnt);
		private ListView listView1;
		private Button button1;
		private Button button2;
		/// <summary>
		/// Saved projector list: five parallel arrays indexed 0 to m_IpListCnt-1, filled by
		/// ReadProjectorListFile and saved by WriteProjectorListFile.
		/// </summary>
		public string[] sProjectorName;
		public string[] sIPAddr;
		public string[] sMacAddr;
		public string[] sAuth;
		public string[] sPass;
		public Thread tx;
		/// <summary>
		/// Discovery results: parallel arrays written by ThreadProc and read by DisplayIt. Only
		/// slots below the count passed to DisplayIt are filled.
		/// </summary>
		private string[] sDiscPjName;
		private string[] sDiscIPAddr;
		private string[] sDiscMacAddr;
		public uint m_IpListCnt;
		private Container components;
	}
}
