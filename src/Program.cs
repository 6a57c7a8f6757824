/*
 * With no arguments it shows Form2's dialog. Otherwise a Form2 loads the saved projector list and
 * SetUp fills a Form3 with a mode and request packets. Form3 then runs modally against projector
 * N's address, and Main prints results chosen by Module1.nThreadStatus.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace MessengerLite
{
	public static class Program
	{
		/// <summary>
		/// With no arguments opens the Discovery dialog. The transfer commands play the main
		/// window's part for Form3 with projector N (1-based) of the saved list.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			int n;
			int id;

			if (args.Length == 0)
			{
				new Form2().ShowDialog();
				return 0;
			}

			Form2 form2 = new Form2();
			form2.ReadProjectorListFile();
			Form3 form3 = new Form3();

			// The order matters: the length test guards args[1], and SetUp runs only once N is
			// within 1..m_IpListCnt. With four saved projectors, "get 5" stops here and returns 1.
			if (args.Length < 2 || !int.TryParse(args[1], out n) || n < 1 || n > form2.m_IpListCnt || !Program.SetUp(form3, args))
			{
				Console.Error.WriteLine("usage: MessengerLite.exe [send N ID TITLE MESSAGE [ID TITLE MESSAGE]... | get N [ID] | on N ID | off N]");
				return 1;
			}

			form3.sIPAddress = form2.sIPAddr[n - 1];
			form3.ShowDialog();

			if (args[0] == "get" && Module1.nThreadStatus == 14)
			{
				Console.WriteLine(args[2] + "\t" + form3.sGetTitle + "\t" + form3.sGetMessage);
			}
			if (args[0] == "get" && Module1.nThreadStatus == 11)
			{
				for (id = 1; id <= 12; ++id)
				{
					Console.WriteLine(id + "\t" + form3.sGetTitleAll[id - 1] + "\t" + form3.sGetMessageAll[id - 1]);
				}
			}
			return 0;
		}

		/// <summary>
		/// Sets Form3's mode and request packets from the arguments; false when they are wrong.
		/// </summary>
		private static bool SetUp(Form3 form, string[] args)
		{
			byte id = 0;
			int k;

			// Send takes ID TITLE MESSAGE triples after N, so valid lengths are 5, 8, 11 and so
			// on, and args.Length/3 is the number of triples. A length of 5 sets nAllorEach to 1.
			if (args[0] == "send" && args.Length >= 5 && args.Length % 3 == 2)
			{
				form.nReadorWrite = 1;
				form.nAllorEach = args.Length == 5 ? 1 : 0;
				form.uchSendDataAll = new byte[args.Length / 3][];
				form.nlenAll = new int[args.Length / 3];
				form.nSendNo = new int[args.Length / 3];

				for (k = 0; k < args.Length / 3; ++k)
				{
					if (!byte.TryParse(args[2 + 3 * k], out id))
					{
						return false;
					}
					// Packet layout: 0x01, a one-byte space that the next line replaces with the
					// ID, the UTF-8 title, a zero byte, then the UTF-8 message. ID 3 with "T" and
					// "M" gives 01 03 54 00 4D.
					form.uchSendDataAll[k] = Encoding.UTF8.GetBytes("\u0001 " + args[3 + 3 * k] + "\0" + args[4 + 3 * k]);
					form.uchSendDataAll[k][1] = id;
					form.nlenAll[k] = form.uchSendDataAll[k].Length;
					form.nSendNo[k] = id;
				}
				form.uchSendData = form.uchSendDataAll[0];
				form.nlen = form.nlenAll[0];
				return true;
			}
			// && binds before ||, so the ID is parsed only when there are three arguments. With
			// two, id stays 0 and nAllorEach is 0.
			if (args[0] == "get" && (args.Length == 2 || args.Length == 3 && byte.TryParse(args[2], out id)))
			{
				form.nReadorWrite = 0;
				form.nAllorEach = args.Length - 2;
				form.uchSendDataForTextInfo = new byte[] { 0x02, id };
				form.nleninfo = 2;
				form.uchSendDataForGet = new byte[] { 0x03, id };
				form.nlenget = 2;
				return true;
			}
			// Off takes no ID, so id stays 0 and its packet is 04 00.
			if (args[0] == "on" && args.Length == 3 && byte.TryParse(args[2], out id) || args[0] == "off" && args.Length == 2)
			{
				form.nReadorWrite = 2;
				form.uchSendDataForOnOff = new byte[] { 0x04, id };
				return true;
			}
			return false;
		}
	}
}
