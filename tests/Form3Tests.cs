using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MessengerLite.Tests
{
	/// <summary>
	/// Saved projectors: 1 and 2 are the stand-in's, 3 is the tests' own slow one, and nothing
	/// listens at 4.
	/// </summary>
	public class Form3Tests : IClassFixture<StandIn>
	{
		private StandIn standIn;

		public Form3Tests(StandIn standIn)
		{
			this.standIn = standIn;
			File.WriteAllText(Harness.sIniPath, "[Projector List]\nCOUNT=4\nIP-1=127.0.0.2\nIP-2=127.0.0.3\nIP-3=127.0.0.4\nIP-4=127.0.0.5\n");
		}

		private static string Run(params string[] args)
		{
			return Harness.Run(form => { }, args);
		}

		[Fact]
		public void MessageSentReadsBackAloneAndWithAll()
		{
			Assert.Equal("", Run("send", "1", "3", "Title", "Message é"));
			Assert.Equal(0, Module1.nThreadStatus);
			Assert.Equal("3\tTitle\tMessage é\n", Run("get", "1", "3").Replace("\r", ""));
			Assert.Equal(14, Module1.nThreadStatus);
			string[] lines = Run("get", "1").Replace("\r", "").Split('\n');
			Assert.Equal(11, Module1.nThreadStatus);
			// Twelve lines each end in a newline, so Split gives 13 parts. Slot 1 is still empty,
			// and slot 3 is lines[2].
			Assert.Equal(13, lines.Length);
			Assert.Equal("1\t\t", lines[0]);
			Assert.Equal("3\tTitle\tMessage é", lines[2]);
		}

		[Fact]
		public void MessagesSentAtOnceAreShownAndHidden()
		{
			// Two triples make nAllorEach 0, and this run ends in status 10 rather than 0.
			Run("send", "2", "1", "A", "a", "2", "B", "b");
			Assert.Equal(10, Module1.nThreadStatus);
			Assert.Equal("2\tB\tb\n", Run("get", "2", "2").Replace("\r", ""));
			Run("on", "2", "2");
			Assert.Equal(13, Module1.nThreadStatus);
			Assert.True(this.standIn.Printed("Room 5 shows 2: B: b"));
			Run("off", "2");
			Assert.Equal(13, Module1.nThreadStatus);
			Assert.True(this.standIn.Printed("Room 5 hides its message"));
		}

		[Fact]
		public void FailuresEndWithTheirStatus()
		{
			// Projector 5 is past COUNT=4, so Main returns 1 before any form opens.
			Assert.Equal(1, Program.Main(new string[] { "get", "5" }));
			Run("send", "1", "13", "T", "M");
			Assert.Equal(1, Module1.nThreadStatus);
			Run("get", "1", "12");
			Assert.Equal(4, Module1.nThreadStatus);
			Run("get", "4", "1");
			Assert.Equal(16, Module1.nThreadStatus);
			Assert.Equal(1, Harness.nMessageBoxes);
		}

		[Fact]
		public void CancelWhileAProjectorWaitsEndsAtTheNextRequest()
		{
			// This listener reads the whole request and signals. It then holds its answer until
			// the click or for 10 seconds, and answers 0.
			TcpListener slow = new TcpListener(IPAddress.Parse("127.0.0.4"), Module1.nMessagePort);
			ManualResetEvent waiting = new ManualResetEvent(false);
			ManualResetEvent clicked = new ManualResetEvent(false);
			slow.Start();
			Thread projector = new Thread(() =>
			{
				using (TcpClient client = slow.AcceptTcpClient())
				{
					client.GetStream().CopyTo(Stream.Null);
					waiting.Set();
					clicked.WaitOne(10000);
					client.GetStream().WriteByte(0);
				}
			});
			projector.IsBackground = true;
			projector.Start();
			Harness.Run(form =>
			{
				if (waiting.WaitOne(0) && !clicked.WaitOne(0))
				{
					((Button)form.Controls["button1"]).PerformClick();
					clicked.Set();
				}
			}, "send", "3", "1", "A", "a", "2", "B", "b");
			slow.Stop();
			Assert.Equal(21, Module1.nThreadStatus);
		}
	}
}
