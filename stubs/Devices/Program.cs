// Device stand-ins' line loop: reads each command ending in '\r' from the device end of a pty
// pair, appends it to the SENT file, and writes back the device's reply, if it has one, ending
// in '\r'. Lines appended to the FEED file are what the device has to tell.
// Usage: Devices opto|linx DEVICE FEED SENT
using System.Text;

namespace DeviceStandIns;

static class Program
{
	static int Main(string[] args)
	{
		var feed = new Feed(args[2]);
		Func<string, string> answer = args[0] == "opto" ? new OptoBank(feed).Answer : new LinxNetwork(feed).Answer;
		using var line = new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
		var cmd = new StringBuilder();
		for (int b; (b = line.ReadByte()) >= 0; )
		{
			if (b != '\r')
			{
				if (b != '\n')
					cmd.Append((char)b);
				continue;
			}
			File.AppendAllText(args[3], cmd + "\n");
			string reply = answer(cmd.ToString());
			cmd.Clear();
			if (reply == null)
				continue;
			byte[] r = Encoding.ASCII.GetBytes(reply + "\r");
			line.Write(r, 0, r.Length);
			line.Flush();
		}
		return 0;
	}
}

/// <summary>
/// The lines appended to the feed file since the last look; what it held at the start is
/// passed over.
/// </summary>
class Feed
{
	readonly string path;
	long position;

	public Feed(string path)
	{
		this.path = path;
		File.AppendAllText(path, "");
		position = new FileInfo(path).Length;
	}

	public IEnumerable<string> NewLines()
	{
		using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		f.Position = position;
		string text = new StreamReader(f).ReadToEnd();
		int end = text.LastIndexOf('\n') + 1;
		position += Encoding.UTF8.GetByteCount(text.Substring(0, end));
		return text.Substring(0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r'));
	}
}
