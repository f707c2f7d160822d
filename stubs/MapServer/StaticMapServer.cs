// Replacement of the static-map server: listens on 127.0.0.1 and answers /maps/api/staticmap with a blank
// PNG of the asked size (WIDTHxHEIGHT) around a center of LAT,LON. It takes requests both as an origin server
// and as the HTTP proxy the game's WWW is pointed at, so the map URL in the game stays as it is.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

public class StaticMapServer
{
	private readonly TcpListener mListener;

	public int Port { get; private set; }

	public StaticMapServer(int port)
	{
		mListener = new TcpListener(IPAddress.Loopback, port);
		mListener.Start();
		Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
		Task.Run(Accept);
	}

	public void Stop()
	{
		mListener.Stop();
	}

	private async Task Accept()
	{
		while (true)
		{
			TcpClient client;
			try { client = await mListener.AcceptTcpClientAsync(); }
			catch (Exception) { return; }
			_ = Task.Run(() => Serve(client));
		}
	}

	private static void Serve(TcpClient client)
	{
		using (client)
		using (NetworkStream stream = client.GetStream())
		{
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string requestLine = reader.ReadLine() ?? "";
			while (!string.IsNullOrEmpty(reader.ReadLine())) { }
			string[] parts = requestLine.Split(' ');
			int status = 404;
			byte[] body = Encoding.ASCII.GetBytes("not found");
			string type = "text/plain";
			if (parts.Length == 3 && parts[0] == "GET")
			{
				Uri uri = new Uri(new Uri("http://127.0.0.1/"), parts[1]);
				if (uri.AbsolutePath == "/maps/api/staticmap")
				{
					int width, height;
					// HasCenter only checks that the center is two numbers and does not check
					// their range; the center never shapes the image.
					if (ParseSize(uri.Query, out width, out height) && HasCenter(uri.Query))
					{
						status = 200;
						// The stub answers with a white image of the requested size, where a real
						// static-map service draws the map around the center.
						body = BlankPng(width, height);
						type = "image/png";
					}
					else
					{
						status = 400;
						body = Encoding.ASCII.GetBytes("malformed size or center");
					}
				}
			}
			string head = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
				status, status == 200 ? "OK" : (status == 400 ? "Bad Request" : "Not Found"), type, body.Length);
			byte[] headBytes = Encoding.ASCII.GetBytes(head);
			stream.Write(headBytes, 0, headBytes.Length);
			stream.Write(body, 0, body.Length);
		}
	}

	/// <summary>size=WIDTHxHEIGHT, each from 1 to 2048.</summary>
	public static bool ParseSize(string query, out int width, out int height)
	{
		width = height = 0;
		string size = HttpUtility.ParseQueryString(query)["size"];
		if (size == null) return false;
		string[] wh = size.Split('x');
		return wh.Length == 2 && int.TryParse(wh[0], out width) && int.TryParse(wh[1], out height)
			&& width > 0 && height > 0 && width <= 2048 && height <= 2048;
	}

	/// <summary>center=LAT,LON, two numbers with a point as decimal separator.</summary>
	public static bool HasCenter(string query)
	{
		string center = HttpUtility.ParseQueryString(query)["center"];
		if (center == null) return false;
		string[] ll = center.Split(',');
		double v;
		return ll.Length == 2 && double.TryParse(ll[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v)
			&& double.TryParse(ll[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
	}

	/// <summary>A white 8-bit greyscale PNG.</summary>
	public static byte[] BlankPng(int width, int height)
	{
		MemoryStream png = new MemoryStream();
		png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
		byte[] ihdr = new byte[13];
		WriteBigEndian(ihdr, 0, width);
		WriteBigEndian(ihdr, 4, height);
		ihdr[8] = 8;
		Chunk(png, "IHDR", ihdr);
		MemoryStream raw = new MemoryStream();
		using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
		{
			byte[] row = new byte[width + 1];
			for (int i = 1; i < row.Length; ++i) row[i] = 255;
			for (int y = 0; y < height; ++y) z.Write(row, 0, row.Length);
		}
		Chunk(png, "IDAT", raw.ToArray());
		Chunk(png, "IEND", new byte[0]);
		return png.ToArray();
	}

	private static void Chunk(Stream s, string type, byte[] data)
	{
		byte[] b = new byte[12 + data.Length];
		WriteBigEndian(b, 0, data.Length);
		Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
		Array.Copy(data, 0, b, 8, data.Length);
		WriteBigEndian(b, 8 + data.Length, (int)Crc32(b, 4, 4 + data.Length));
		s.Write(b, 0, b.Length);
	}

	private static uint Crc32(byte[] b, int offset, int count)
	{
		uint crc = 0xFFFFFFFF;
		for (int i = offset; i < offset + count; ++i)
		{
			crc ^= b[i];
			for (int k = 0; k < 8; ++k) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
		}
		return ~crc;
	}

	private static void WriteBigEndian(byte[] b, int i, int v)
	{
		b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
	}

	public static void Main(string[] args)
	{
		StaticMapServer server = new StaticMapServer(args.Length > 0 ? int.Parse(args[0]) : 0);
		Console.WriteLine("static-map server on 127.0.0.1:" + server.Port);
		Thread.Sleep(Timeout.Infinite);
	}
}
