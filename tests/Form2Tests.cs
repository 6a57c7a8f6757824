/*
 * Tests of Form2's saved projector list and its discovery dialog. One test round-trips two rows
 * through WriteProjectorListFile and ReadProjectorListFile. The others write the INI file
 * themselves, run the dialog through Harness.Run and drive it from the timer callback. Meanwhile
 * the StandIn fixture answers discovery as "Hall A" and "Room 5", and each test reads the file
 * back afterwards.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MessengerLite.Tests
{
	public class Form2Tests : IClassFixture<StandIn>
	{
		/// <summary>
		/// Gathers one row's five fields so whole rows can be compared at once.
		/// </summary>
		private static string[] Row(Form2 form, int index)
		{
			return new string[] { form.sProjectorName[index], form.sIPAddr[index], form.sMacAddr[index], form.sAuth[index], form.sPass[index] };
		}

		[Fact]
		public void SavedListReadsBackEveryFieldWritten()
		{
			File.Delete(Harness.sIniPath);
			Form2 writer = new Form2();
			writer.ReadProjectorListFile();
			writer.sProjectorName[0] = "Hall A";
			writer.sIPAddr[0] = "127.0.0.2";
			writer.sMacAddr[0] = "00-11-22-33-44-55";
			writer.sAuth[0] = "1";
			writer.sPass[0] = "";
			writer.sProjectorName[1] = "Room 5";
			writer.sIPAddr[1] = "127.0.0.3";
			writer.sMacAddr[1] = "00-11-22-33-44-66";
			writer.sAuth[1] = "0";
			writer.sPass[1] = "secret";
			writer.m_IpListCnt = 2;
			writer.WriteProjectorListFile();

			Form2 reader = new Form2();
			reader.ReadProjectorListFile();
			Assert.Equal(2u, reader.m_IpListCnt);
			Assert.Equal(Row(writer, 0), Row(reader, 0));
			Assert.Equal(Row(writer, 1), Row(reader, 1));
		}

		[Fact]
		public void DiscoveredProjectorsAreAddedAfterTheSavedOne()
		{
			File.WriteAllText(Harness.sIniPath, "[Discovery]\nADDRESS=127.0.0.1\n[Projector List]\nCOUNT=1\nNAME-1=Old\nIP-1=127.0.0.9\nMAC-1=00-00-00-00-00-01\nAuth-1=1\nPass-1=\n");
			Form2 shown = null;
			string[] rows = null;
			int nwarnings = -1;
			Harness.Run(form =>
			{
				ListView list = (ListView)form.Controls["listView1"];
				Button add = (Button)form.Controls["button1"];

				// Add with nothing selected warns and keeps the dialog; then both are added.
				if (shown == null && list.Items.Count == 2)
				{
					shown = (Form2)form;
					rows = list.Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[1].Text + " " + item.SubItems[2].Text).ToArray();
					// BeginInvoke posts the click so it runs after this tick handler returns.
					form.BeginInvoke((MethodInvoker)add.PerformClick);
				}
				else if (shown != null && nwarnings < 0 && Harness.nMessageBoxes == 1)
				{
					nwarnings = Harness.nMessageBoxes;
					list.Items[0].Selected = true;
					list.Items[1].Selected = true;
					form.BeginInvoke((MethodInvoker)add.PerformClick);
				}
			});

			Assert.Equal(new string[] { "Hall A 127.0.0.2 00-11-22-33-44-55", "Room 5 127.0.0.3 00-11-22-33-44-66" }, rows);
			Assert.Equal(1, nwarnings);
			Assert.False(shown.tx.IsAlive);
			Form2 saved = new Form2();
			saved.ReadProjectorListFile();
			Assert.Equal(3u, saved.m_IpListCnt);
			Assert.Equal(new string[] { "Old", "127.0.0.9", "00-00-00-00-00-01", "1", "" }, Row(saved, 0));
			Assert.Equal(new string[] { "Hall A", "127.0.0.2", "00-11-22-33-44-55", "1", "" }, Row(saved, 1));
			Assert.Equal(new string[] { "Room 5", "127.0.0.3", "00-11-22-33-44-66", "1", "" }, Row(saved, 2));
		}

		[Fact]
		public void SelectedProjectorsThatDoNotAllFitAreNotAdded()
		{
			// With 63 rows saved, adding the two selected projectors is expected to give one
			// message box and leave COUNT at 63, so neither is added.
			StringBuilder ini = new StringBuilder("[Discovery]\nADDRESS=127.0.0.1\n[Projector List]\nCOUNT=63\n");

			for (int index = 1; index <= 63; ++index)
			{
				ini.AppendFormat("NAME-{0}=P{0}\nIP-{0}=127.0.1.{0}\n", index);
			}
			File.WriteAllText(Harness.sIniPath, ini.ToString());
			Harness.Run(form =>
			{
				ListView list = (ListView)form.Controls["listView1"];

				// The empty-selection check keeps the select-and-click from repeating on later
				// ticks.
				if (list.Items.Count == 2 && list.SelectedIndices.Count == 0)
				{
					list.Items[0].Selected = true;
					list.Items[1].Selected = true;
					form.BeginInvoke((MethodInvoker)((Button)form.Controls["button1"]).PerformClick);
				}
			});

			Assert.Equal(1, Harness.nMessageBoxes);
			Form2 saved = new Form2();
			saved.ReadProjectorListFile();
			Assert.Equal(63u, saved.m_IpListCnt);
		}
	}
}
