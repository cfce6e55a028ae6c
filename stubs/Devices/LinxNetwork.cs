// LINX terminal network stand-in: the network master on the LinxPort line.
// Answers each poll ("\u0005") with the next terminal frame fed to it, else "*"; answers every
// other line (the POLLED command, reply frames, CLOCK and downloads) with "*". Each feed line is
// one frame, such as "0102000000-I11001 261214 0700 01 0700 1530 DPT WC0001" (a sign-in) or
// "0102000000ON" (a station coming online).
namespace DeviceStandIns;

class LinxNetwork
{
	readonly Feed feed;
	readonly Queue<string> frames = new();

	public LinxNetwork(Feed feed)
	{
		this.feed = feed;
	}

	public string Answer(string cmd)
	{
		foreach (string l in feed.NewLines())
			frames.Enqueue(l);
		return cmd == "\u0005" && frames.Count > 0 ? frames.Dequeue() : "*";
	}
}
