// Stand-in for the MicroStation program: opens a design, starts the Evvirel add-in, runs key-ins read from standard input.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;

namespace Bentley.MstnPlatformNET
{
	static class Program
	{
		static void Main(string[] args)
		{
			if (args.Length != 1 || !File.Exists(args[0]))
			{
				Console.WriteLine("Usage: mono MicroStation.exe <design file>");
				return;
			}
			var dispatcher = Dispatcher.CurrentDispatcher;
			Session.Instance.Open(args[0]);
			StartAddIn();

			var frame = new DispatcherFrame();
			new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					string keyin = line;
					dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Keyin(keyin)));
				}
				dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{
					Session.Instance.Close();
					frame.Continue = false;
				}));
			}) { IsBackground = true }.Start();
			// Key-ins from standard input run on this thread one at a time, in order; end of input
			// closes the design and ends the loop, unlike the real program's interactive key-ins.
			Dispatcher.PushFrame(frame);
			Console.WriteLine("End of input: MicroStation stand-in ends");
		}

		// As in the CAD program, a failing key-in is reported and the session goes on.
		static void Keyin(string keyin)
		{
			if (keyin.Trim().Length == 0)
				return;
			Console.WriteLine($"> {keyin}");
			try
			{
				Session.Instance.Keyin(keyin);
			}
			catch (Exception e)
			{
				Console.WriteLine($"Key-in failed: {e.Message}");
			}
		}

		static void StartAddIn()
		{
			string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.dll");
			Type type = File.Exists(dll) ? Assembly.LoadFrom(dll).GetType("Evvirel.EvvirelPlugin") : null;
			if (type == null || !typeof(AddIn).IsAssignableFrom(type))
			{
				Console.WriteLine($"No add-in: no class Evvirel.EvvirelPlugin (an AddIn) in {dll}");
				return;
			}
			var addIn = (AddIn)Activator.CreateInstance(type, true);
			addIn.Run(new string[0]);
			Console.WriteLine($"Add-in started: {type.FullName}");
		}
	}
}
