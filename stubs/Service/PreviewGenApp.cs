// Stands in for the preview generator program: it is no renderer; previews are blank PNGs and a PDF is a minimal one-page file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using DorviLin;

namespace Service
{
	public class PreviewGenApp : Peer
	{
		readonly Queue<Action> queue = new Queue<Action>();
		readonly List<Action<byte[]>> waiting = new List<Action<byte[]>>();
		bool working;

		public PreviewGenApp(AppConfig config) : base(config)
		{
			new Thread(work) { IsBackground = true }.Start();
		}

		void work()
		{
			while (true)
			{
				Action job;
				lock (queue)
				{
					while (queue.Count == 0)
					{
						working = false;
						foreach (var answer in waiting)
							answer(null);
						waiting.Clear();
						Monitor.Wait(queue);
					}
					job = queue.Dequeue();
					working = true;
				}
				try
				{
					job();
				}
				catch (Exception e)
				{
					Console.WriteLine("preview failed: {0}", e.Message);
				}
			}
		}

		void add(Action job)
		{
			lock (queue)
			{
				queue.Enqueue(job);
				Monitor.Pulse(queue);
			}
		}

		static void png(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			using (var image = new Bitmap(256, 256))
			{
				using (var g = Graphics.FromImage(image))
					g.Clear(Color.White);
				image.Save(path, ImageFormat.Png);
			}
			Console.WriteLine("preview {0}", path);
		}

		// One blank A4 page, with the xref offsets counted.
		static void pdf(string path)
		{
			var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>" };
			var s = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Length; i++)
			{
				offsets.Add(s.Length);
				s.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			int xref = s.Length;
			s.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
			foreach (var o in offsets)
				s.Append($"{o:D10} 00000 n \n");
			s.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			File.WriteAllText(path, s.ToString(), Encoding.ASCII);
			Console.WriteLine("pdf {0}", path);
		}

		public void rpcMakePreview(AppCommon from, byte[] data)
		{
			var a = MsgArg.Deserialize(data).asStrings.list;
			add(() => png(a[1]));
		}

		public void rpcConvertToPdfAndMakePreview(AppCommon from, byte[] data)
		{
			var a = MsgArg.Deserialize(data).asStrings.list;
			add(() =>
			{
				pdf(a[1]);
				png(a[2]);
			});
		}

		public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			lock (queue)
			{
				if (queue.Count == 0 && !working)
					answer(null);
				else
					waiting.Add(answer);
			}
		}

		public void rpcClosePreview(AppCommon from, byte[] data)
		{
			lock (queue)
				Console.WriteLine("close preview ({0} queued)", queue.Count);
		}

		public void rpcCancelPreview(AppCommon from, byte[] data)
		{
			lock (queue)
			{
				Console.WriteLine("cancel: {0} dropped", queue.Count);
				queue.Clear();
			}
		}
	}
}
