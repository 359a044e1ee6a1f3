// Stand-in for the skin server that SkinManager.SKIN_SERVER names (http://skins.example/RemoteSkins/):
// a small HTTP file server. It serves the files of the folder given, on 127.0.0.1 at the port given,
// by the path of each request, with a Content-Length, and 404 for a file that does not exist.
// Started with http_proxy=http://127.0.0.1:PORT, Mono's WebRequest sends the Skin Manager's requests
// to it in proxy form (GET http://skins.example/RemoteSkins/SkinList.txt).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SkinServer
{
	public class SkinServer
	{
		static string root;

		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("SkinServer.exe FOLDER [PORT]   (port 8080 by default)");
				return 2;
			}
			root = Path.GetFullPath(args[0]);
			int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Serving " + root + " on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread t = new Thread(new ParameterizedThreadStart(serve));
				t.IsBackground = true;
				t.Start(client);
			}
		}

		static void serve(object o)
		{
			TcpClient client = (TcpClient) o;
			try
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				string request = reader.ReadLine();
				string line;
				while ((line = reader.ReadLine()) != null && line.Length > 0) ;	// headers
				if (request == null)
					return;
				string[] parts = request.Split(' ');
				string path = parts.Length > 1 ? parts[1] : "/";
				if (path.StartsWith("http://") || path.StartsWith("https://"))
				{
					int slash = path.IndexOf('/', path.IndexOf("//") + 2);
					path = slash < 0 ? "/" : path.Substring(slash);
				}
				int query = path.IndexOf('?');
				if (query >= 0)
					path = path.Substring(0, query);
				string file = Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/'));
				byte[] body;
				string status;
				if (File.Exists(file))
				{
					body = File.ReadAllBytes(file);
					status = "200 OK";
				}
				else
				{
					body = Encoding.ASCII.GetBytes("Not Found");
					status = "404 Not Found";
				}
				Console.WriteLine(parts[0] + " " + path + " " + status);
				byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Length: " + body.Length +
					"\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
				stream.Write(head, 0, head.Length);
				if (!parts[0].Equals("HEAD"))
					stream.Write(body, 0, body.Length);
				stream.Flush();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
			}
			finally
			{
				client.Close();
			}
		}
	}
}
