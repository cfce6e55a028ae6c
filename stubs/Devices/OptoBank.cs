// Opto controller bank stand-in: the count controllers on the OptoPort line.
// Takes the clock writes (S<n>T=..., S<n>D=...) with no reply; answers "?<n>" with the next line
// fed for controller n, else "*"; answers the push commands X<mmm> and D<mmm> with "!X ..." or
// "!D ..." carrying the count fed for machine mmm, which then goes back to zero; answers
// "Z<mmm> hh:mm" with "LC<mmm>". Feed lines: "?<n> <line>" queues a line for controller n, such
// as "?0 A 261214 0800 261214 0805 001 000050"; "M<mmm> <count>" adds to machine mmm's count.
namespace DeviceStandIns;

class OptoBank
{
	readonly Feed feed;
	readonly Dictionary<string, Queue<string>> controllers = new();
	readonly Dictionary<string, int> counts = new();

	public OptoBank(Feed feed)
	{
		this.feed = feed;
	}

	public string Answer(string cmd)
	{
		foreach (string l in feed.NewLines())
		{
			string[] parts = l.Split(' ', 2);
			if (parts.Length < 2)
				continue;
			if (parts[0].StartsWith("?"))
			{
				if (!controllers.ContainsKey(parts[0]))
					controllers[parts[0]] = new Queue<string>();
				controllers[parts[0]].Enqueue(parts[1]);
			}
			else if (parts[0].StartsWith("M"))
				counts[parts[0].Substring(1)] = counts.GetValueOrDefault(parts[0].Substring(1)) + int.Parse(parts[1]);
		}
		if (cmd.StartsWith("S"))
			return null;
		if (cmd.StartsWith("?"))
			return controllers.TryGetValue(cmd, out var q) && q.Count > 0 ? q.Dequeue() : "*";
		if (cmd.StartsWith("Z") && cmd.Length >= 4)
			return "LC" + cmd.Substring(1, 3);
		if ((cmd.StartsWith("X") || cmd.StartsWith("D")) && cmd.Length >= 4)
		{
			string machine = cmd.Substring(1, 3);
			int count = counts.GetValueOrDefault(machine);
			counts[machine] = 0;
			string now = DateTime.Now.ToString("yyMMdd HHmm");
			return $"!{cmd[0]} {now} {now} {machine} {count:000000}";
		}
		return "*";
	}
}
