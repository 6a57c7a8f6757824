// Stand-in for network projectors: a small console program that plays one projector for each
// NAME IP MAC triple of its arguments, as ../shared/PROTOCOL.md describes. It answers discovery
// on UDP 127.0.0.1, keeps each projector's 12 message slots behind its IP's TCP message port,
// and prints on its console what a projector shows. It runs until it is killed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MessengerLite.Stubs
{
	public class Projector
	{
		private const int nMessagePort = 7710;
		private const int nDiscoveryPort = 7711;
		private string sName;
		private IPAddress ip;
		private byte[] uchDiscoveryReply;
		private string[] sTitle = new string[13];
		private string[] sMessage = new string[13];

		public static void Main(string[] args)
		{
			Projector[] projectors = new Projector[args.Length / 3];
			UdpClient discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, Projector.nDiscoveryPort));
			UdpClient[] replies = new UdpClient[projectors.Length];
			IPEndPoint from = null;
			int index;

			for (index = 0; index < projectors.Length; ++index)
			{
				projectors[index] = new Projector();
				projectors[index].sName = args[3 * index];
				projectors[index].ip = IPAddress.Parse(args[3 * index + 1]);
				MemoryStream reply = new MemoryStream();
				reply.WriteByte(0x11);
				reply.Write(Array.ConvertAll(args[3 * index + 2].Split('-'), part => Convert.ToByte(part, 16)), 0, 6);
				byte[] name = Encoding.UTF8.GetBytes(projectors[index].sName);
				reply.Write(name, 0, name.Length);
				projectors[index].uchDiscoveryReply = reply.ToArray();
				replies[index] = new UdpClient(new IPEndPoint(projectors[index].ip, 0));
				TcpListener listener = new TcpListener(projectors[index].ip, Projector.nMessagePort);
				listener.Start();
				new Thread(projectors[index].Serve).Start(listener);
			}

			while (true)
			{
				byte[] request = discovery.Receive(ref from);

				for (index = 0; request.Length > 0 && request[0] == 0x10 && index < projectors.Length; ++index)
				{
					replies[index].Send(projectors[index].uchDiscoveryReply, projectors[index].uchDiscoveryReply.Length, from);
				}
			}
		}

		/// <summary>
		/// One request a connection: reads it to its end, answers and closes.
		/// </summary>
		private void Serve(object state)
		{
			TcpListener listener = (TcpListener)state;

			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream network = client.GetStream();
					MemoryStream request = new MemoryStream();
					network.CopyTo(request);
					byte[] reply = this.Answer(request.ToArray());
					network.Write(reply, 0, reply.Length);
				}
			}
		}

		private byte[] Answer(byte[] uchRequest)
		{
			if (uchRequest.Length < 2 || uchRequest[0] < 0x01 || uchRequest[0] > 0x04 || uchRequest[1] > 12
				|| uchRequest[1] == 0 && uchRequest[0] != 0x04)
			{
				return new byte[] { 1 };
			}

			int id = uchRequest[1];
			int zero = Array.IndexOf(uchRequest, (byte)0, 2);

			if (uchRequest[0] == 0x01)
			{
				if (zero < 0)
				{
					return new byte[] { 1 };
				}
				if (uchRequest.Length - 2 > 1024)
				{
					return new byte[] { 5 };
				}
				this.sTitle[id] = Encoding.UTF8.GetString(uchRequest, 2, zero - 2);
				this.sMessage[id] = Encoding.UTF8.GetString(uchRequest, zero + 1, uchRequest.Length - zero - 1);
				return new byte[] { 0 };
			}
			if (id == 0)
			{
				Console.WriteLine(this.sName + " hides its message");
				return new byte[] { 0 };
			}
			if (this.sTitle[id] == null)
			{
				return new byte[] { 4 };
			}
			if (uchRequest[0] == 0x04)
			{
				Console.WriteLine(this.sName + " shows " + id + ": " + this.sTitle[id] + ": " + this.sMessage[id]);
				return new byte[] { 0 };
			}

			byte[] data = Encoding.UTF8.GetBytes(uchRequest[0] == 0x02 ? this.sTitle[id] : this.sMessage[id]);
			byte[] reply = new byte[data.Length + 1];
			data.CopyTo(reply, 1);
			return reply;
		}
	}
}
