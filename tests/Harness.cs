using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MessengerLite.Tests
{
	/// <summary>
	/// The projector stand-in playing two projectors, with what it prints.
	/// </summary>
	public class StandIn : IDisposable
	{
		public readonly List<string> sLines = new List<string>();
		private Process process;

		public StandIn()
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "Projector.exe")
				+ "\" \"Hall A\" 127.0.0.2 00-11-22-33-44-55 \"Room 5\" 127.0.0.3 00-11-22-33-44-66");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			this.process = Process.Start(start);
			// Output lines arrive on another thread, hence the lock here and in Printed.
			this.process.OutputDataReceived += (sender, e) =>
			{
				lock (this.sLines)
				{
					this.sLines.Add(e.Data);
				}
			};
			this.process.BeginOutputReadLine();
			Assert.True(SpinWait.SpinUntil(() =>
			{
				try
				{
					new TcpClient("127.0.0.3", Module1.nMessagePort).Close();
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			}, 10000));
		}

		public bool Printed(string sLine)
		{
			return SpinWait.SpinUntil(() =>
			{
				lock (this.sLines)
				{
					return this.sLines.Contains(sLine);
				}
			}, 5000);
		}

		public void Dispose()
		{
			this.process.Kill();
			this.process.WaitForExit();
		}
	}

	public static class Harness
	{
		public static readonly string sIniPath = Application.StartupPath + "\\" + "PJMessenger.ini";
		public static int nMessageBoxes;

		/// <summary>
		/// Runs the start with the arguments and returns what it printed. A timer closes each
		/// message box and hands every other open form to onTick; after 30 seconds it closes all.
		/// </summary>
		public static string Run(Action<Form> onTick, params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			DateTime deadline = DateTime.Now.AddSeconds(30);
			// A Forms timer ticks on this thread's message loop, which keeps running inside
			// ShowDialog, so handlers can use controls directly.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += (sender, e) =>
			{
				// ToArray copies OpenForms, since closing a form changes that collection.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
				{
					// Past the deadline every form is closed, and each is counted here as well.
					if (form.GetType().Name == "MessageBoxForm" || DateTime.Now > deadline)
					{
						++Harness.nMessageBoxes;
						form.Close();
					}
					else
					{
						onTick(form);
					}
				}
			};
			// Setting -1 keeps a previous run's status from passing for this run's.
			Module1.nThreadStatus = -1;
			Harness.nMessageBoxes = 0;
			Console.SetOut(output);
			timer.Start();

			try
			{
				Assert.Equal(0, Program.Main(args));
			}
			finally
			{
				timer.Dispose();
				Console.SetOut(console);
			}
			return output.ToString();
		}
	}
}
