// SQL Server stand-in: one client connection speaking TDS 7.4 (MS-TDS): PRELOGIN without
// encryption, LOGIN7 (any login is taken), SQL batches, RPC sp_executesql, transaction manager
// requests and attention, each answered from the connection's own SQLite connection.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

class Session
{
	const int PacketSize = 4096;
	const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
	static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	static readonly DateTime Epoch = new DateTime(1900, 1, 1);

	readonly TcpClient client;
	readonly NetworkStream net;
	readonly SqliteConnection db;
	string database = "master";
	long transaction;
	byte packetId;

	public Session(TcpClient client, string connStr)
	{
		this.client = client;
		net = client.GetStream();
		db = new SqliteConnection(connStr);
		db.Open();
	}

	public void Run()
	{
		try
		{
			while (ReadMessage(out byte type, out byte status, out byte[] payload))
			{
				var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
				if ((status & 0x08) != 0)
				{
					// A pooled connection taken again: its open transaction is rolled back.
					EndTransaction(w, false, false);
					w.Write((byte)0xE3); w.Write((ushort)3); w.Write((byte)18); w.Write((ushort)0);
				}
				switch (type)
				{
					case 18: Prelogin(w); break;
					case 16: Login(w, payload); break;
					case 1: Execute(w, Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), null, false); break;
					case 3: Rpc(w, payload); break;
					case 14: TransactionRequest(w, payload); break;
					// Attention is only acknowledged here: each request has already run to its end
					// by the time it arrives, so nothing is cancelled, whereas SQL Server stops
					// the running request.
					case 6: Done(w, 0xFD, DoneAttn, 0, 0); break;
				}
				Send(((MemoryStream)w.BaseStream).ToArray());
			}
		}
		catch (Exception ex)
		{
			if (ex is not IOException)
				Console.Error.WriteLine("connection dropped: " + ex.Message);
		}
		finally
		{
			db.Dispose();
			client.Close();
		}
	}

	bool ReadMessage(out byte type, out byte status, out byte[] payload)
	{
		var body = new MemoryStream();
		byte[] head = new byte[8];
		type = status = 0;
		payload = null;
		do
		{
			if (!ReadFully(head, 8))
				return false;
			type = head[0];
			status |= head[1];
			byte[] part = new byte[((head[2] << 8) | head[3]) - 8];
			if (!ReadFully(part, part.Length))
				return false;
			body.Write(part);
		} while ((head[1] & 0x01) == 0);
		payload = body.ToArray();
		return true;
	}

	bool ReadFully(byte[] buf, int len)
	{
		for (int got = 0, n; got < len; got += n)
			if ((n = net.Read(buf, got, len - got)) == 0)
				return false;
		return true;
	}

	void Send(byte[] data)
	{
		int off = 0;
		do
		{
			int len = Math.Min(PacketSize - 8, data.Length - off);
			bool last = off + len == data.Length;
			byte[] head = { 4, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, packetId++, 0 };
			net.Write(head);
			net.Write(data, off, len);
			off += len;
		} while (off < data.Length);
	}

	static int HeadersLength(byte[] payload) => BitConverter.ToInt32(payload, 0);

	static void BVarChar(BinaryWriter w, string s)
	{
		w.Write((byte)s.Length);
		w.Write(Encoding.Unicode.GetBytes(s));
	}

	static void Done(BinaryWriter w, byte token, ushort status, ushort curCmd, long count)
	{
		w.Write(token); w.Write(status); w.Write(curCmd); w.Write(count);
	}

	static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
	{
		w.Write((byte)0xE3);
		w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
		w.Write(type);
		BVarChar(w, newValue);
		BVarChar(w, oldValue);
	}

	void Prelogin(BinaryWriter w)
	{
		// VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, MARS off.
		byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
		int offset = options.Length * 5 + 1;
		for (int i = 0; i < options.Length; i++)
		{
			w.Write((byte)i);
			w.Write((byte)(offset >> 8)); w.Write((byte)offset);
			w.Write((byte)0); w.Write((byte)options[i].Length);
			offset += options[i].Length;
		}
		w.Write((byte)0xFF);
		foreach (byte[] o in options)
			w.Write(o);
	}

	/// <summary>
	/// Any login name and password is taken, and the database named is not checked, where SQL
	/// Server rejects a bad login (error 18456) or an unknown database.
	/// </summary>
	void Login(BinaryWriter w, byte[] p)
	{
		int dbOffset = BitConverter.ToUInt16(p, 68), dbLength = BitConverter.ToUInt16(p, 70);
		if (dbLength > 0)
			database = Encoding.Unicode.GetString(p, dbOffset, dbLength * 2);
		EnvChange(w, 1, database, "master");
		w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
		EnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
		string prog = "SQL Server stand-in";
		w.Write((byte)0xAD);
		w.Write((ushort)(1 + 4 + 1 + 2 * prog.Length + 4));
		w.Write((byte)1);
		w.Write(new byte[] { 0x74, 0, 0, 4 });
		BVarChar(w, prog);
		w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
		Done(w, 0xFD, 0, 0, 0);
	}

	void Rpc(BinaryWriter w, byte[] p)
	{
		var r = new BinaryReader(new MemoryStream(p), Encoding.Unicode);
		r.BaseStream.Position = HeadersLength(p);
		ushort nameLength = r.ReadUInt16();
		string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
		r.ReadUInt16();
		var args = new List<KeyValuePair<string, object>>();
		while (r.BaseStream.Position < p.Length)
		{
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();
			args.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
		}
		if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0)
		{
			// Only sp_executesql runs in this stub; SQL Server would run any stored procedure
			// called by name or id.
			Error(w, 2812, $"Could not find stored procedure '{proc}'.");
			Done(w, 0xFE, DoneError, 0, 0);
			return;
		}
		Execute(w, (string)args[0].Value, args.Skip(2).ToList(), true);
	}

	/// <summary>
	/// One parameter value in its TYPE_INFO form, as the client sends them.
	/// </summary>
	static object ReadValue(BinaryReader r)
	{
		byte type = r.ReadByte();
		switch (type)
		{
			case 0x26: case 0x68: case 0x6D: case 0x6F:
			{
				r.ReadByte();
				byte len = r.ReadByte();
				if (len == 0) return null;
				byte[] b = r.ReadBytes(len);
				if (type == 0x68) return b[0] != 0;
				if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
				if (type == 0x6F)
					return len == 4 ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
						: Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
				return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
			}
			case 0x6A: case 0x6C:
			{
				r.ReadByte(); r.ReadByte();
				byte scale = r.ReadByte(), len = r.ReadByte();
				if (len == 0) return null;
				bool positive = r.ReadByte() == 1;
				var magnitude = new System.Numerics.BigInteger(r.ReadBytes(len - 1), true);
				double d = (double)magnitude / Math.Pow(10, scale);
				return positive ? d : -d;
			}
			case 0xE7: case 0xA7: case 0xEF: case 0xAF:
			{
				ushort max = r.ReadUInt16();
				r.ReadBytes(5);
				byte[] b;
				if (max == 0xFFFF)
				{
					if (r.ReadUInt64() == ulong.MaxValue) return null;
					var ms = new MemoryStream();
					for (uint chunk; (chunk = r.ReadUInt32()) != 0; )
						ms.Write(r.ReadBytes((int)chunk));
					b = ms.ToArray();
				}
				else
				{
					ushort len = r.ReadUInt16();
					if (len == 0xFFFF) return null;
					b = r.ReadBytes(len);
				}
				return (type == 0xE7 || type == 0xEF) ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
			}
			default:
				// A parameter type not read here throws, and the exception ends the whole
				// connection in Run, whereas SQL Server takes every TDS type.
				throw new NotSupportedException($"parameter type 0x{type:X2}");
		}
	}

	/// <summary>
	/// Any request but begin ends the open transaction, committing only on 7, so a save point
	/// request rolls back; the isolation level a begin carries is ignored, unlike SQL Server.
	/// </summary>
	void TransactionRequest(BinaryWriter w, byte[] p)
	{
		ushort request = BitConverter.ToUInt16(p, HeadersLength(p));
		if (request == 5)
		{
			EndTransaction(w, false, false);
			using (var cmd = db.CreateCommand())
			{
				cmd.CommandText = "BEGIN";
				cmd.ExecuteNonQuery();
			}
			transaction++;
			w.Write((byte)0xE3); w.Write((ushort)11); w.Write((byte)8);
			w.Write((byte)8); w.Write(transaction); w.Write((byte)0);
		}
		else
			EndTransaction(w, request == 7, true);
		Done(w, 0xFD, 0, 0, 0);
	}

	void EndTransaction(BinaryWriter w, bool commit, bool report)
	{
		if (SQLitePCL.raw.sqlite3_get_autocommit(db.Handle) != 0)
			return;
		using (var cmd = db.CreateCommand())
		{
			cmd.CommandText = commit ? "COMMIT" : "ROLLBACK";
			cmd.ExecuteNonQuery();
		}
		if (report)
		{
			w.Write((byte)0xE3); w.Write((ushort)11); w.Write((byte)(commit ? 9 : 10));
			w.Write((byte)0); w.Write((byte)8); w.Write(transaction);
		}
	}

	void Error(BinaryWriter w, int number, string message)
	{
		string server = "localhost";
		w.Write((byte)0xAA);
		w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
		w.Write(number); w.Write((byte)1); w.Write((byte)16);
		w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
		BVarChar(w, server);
		w.Write((byte)0);
		w.Write(1);
	}

	void Execute(BinaryWriter w, string sql, List<KeyValuePair<string, object>> args, bool rpc)
	{
		byte innerDone = rpc ? (byte)0xFF : (byte)0xFD, finalDone = rpc ? (byte)0xFE : (byte)0xFD;
		var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
		try
		{
			using var cmd = db.CreateCommand();
			cmd.CommandText = Dialect.Rewrite(sql);
			if (cmd.CommandText.Contains("$catalog"))
				cmd.Parameters.AddWithValue("$catalog", database);
			foreach (var a in args ?? new List<KeyValuePair<string, object>>())
				cmd.Parameters.AddWithValue(a.Key, Bind(a.Value));
			foreach (string name in new[] { "@Table", "@Column", "@Name", "@ConstraintName" })
				if (cmd.CommandText.Contains(name) && !cmd.Parameters.Contains(name))
					cmd.Parameters.AddWithValue(name, DBNull.Value);
			using var rdr = cmd.ExecuteReader();
			int results = 0;
			do
			{
				if (rdr.FieldCount == 0)
					continue;
				long rows = WriteResult(body, rdr);
				Done(body, innerDone, (ushort)(DoneMore | DoneCount), 0xC1, rows);
				results++;
			} while (rdr.NextResult());
			Done(body, finalDone, results == 0 ? DoneCount : (ushort)0, 0, Math.Max(rdr.RecordsAffected, 0));
			w.Write(((MemoryStream)body.BaseStream).ToArray());
		}
		catch (Exception ex)
		{
			// Errors carry 50000 plus the SQLite error code, severity 16 and state 1, not the
			// numbers SQL Server gives for the same fault.
			Error(w, 50000 + ((ex as SqliteException)?.SqliteErrorCode ?? 0), ex.Message);
			Done(w, finalDone, DoneError, 0, 0);
		}
	}

	static object Bind(object v) => v switch
	{
		null => DBNull.Value,
		DateTime dt => dt.ToString(dt.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
		bool b => b ? 1 : 0,
		_ => v,
	};

	/// <summary>
	/// Six wire types stand for all columns: decimal and numeric go out as float and every string
	/// as nvarchar, where SQL Server sends each column's own type.
	/// </summary>
	enum Kind { Int, BigInt, Float, Bit, DateTime, NVarChar }

	static Kind KindOf(string declared, object sample)
	{
		string d = (declared ?? "").ToLowerInvariant();
		if (d.Contains("bigint")) return Kind.BigInt;
		if (d.Contains("int")) return Kind.Int;
		if (d.Contains("bit")) return Kind.Bit;
		if (d.Contains("float") || d.Contains("real") || d.Contains("double") || d.Contains("decimal") || d.Contains("numeric")) return Kind.Float;
		if (d.Contains("date") || d.Contains("time")) return Kind.DateTime;
		if (d.Length > 0) return Kind.NVarChar;
		return sample switch { long l => l == (int)l ? Kind.Int : Kind.BigInt, double => Kind.Float, _ => Kind.NVarChar };
	}

	/// <summary>
	/// COLMETADATA and a ROW for each row, each column typed by its declared type (or, for an
	/// expression, by its first value). Returns the row count.
	/// </summary>
	static long WriteResult(BinaryWriter w, SqliteDataReader rdr)
	{
		int n = rdr.FieldCount;
		var rows = new List<object[]>();
		while (rdr.Read())
		{
			var row = new object[n];
			rdr.GetValues(row);
			rows.Add(row);
		}
		var kinds = new Kind[n];
		for (int i = 0; i < n; i++)
		{
			string declared = null;
			try { declared = rdr.GetDataTypeName(i); } catch (InvalidOperationException) { }
			if (declared is "INTEGER" or "REAL" or "TEXT" or "BLOB")
				declared = null;
			kinds[i] = KindOf(declared, rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull));
		}
		w.Write((byte)0x81);
		w.Write((ushort)n);
		for (int i = 0; i < n; i++)
		{
			// Every column is flagged nullable, even a NOT NULL one, unlike SQL Server's metadata.
			w.Write(0); w.Write((ushort)0x0001);
			switch (kinds[i])
			{
				case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
				case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
				case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
				case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
				case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
				default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
			}
			BVarChar(w, rdr.GetName(i));
		}
		foreach (object[] row in rows)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < n; i++)
				WriteValue(w, kinds[i], row[i]);
		}
		return rows.Count;
	}

	static void WriteValue(BinaryWriter w, Kind kind, object v)
	{
		if (v is DBNull)
		{
			if (kind == Kind.NVarChar) w.Write((ushort)0xFFFF);
			else w.Write((byte)0);
			return;
		}
		var inv = CultureInfo.InvariantCulture;
		switch (kind)
		{
			case Kind.Int: w.Write((byte)4); w.Write((int)ToLong(v)); break;
			case Kind.BigInt: w.Write((byte)8); w.Write(ToLong(v)); break;
			case Kind.Float: w.Write((byte)8); w.Write(v is string s ? double.Parse(s, inv) : Convert.ToDouble(v, inv)); break;
			case Kind.Bit: w.Write((byte)1); w.Write((byte)(ToLong(v) != 0 ? 1 : 0)); break;
			case Kind.DateTime:
			{
				// A number in a datetime column is a count of days since 1900, as SQL Server
				// converts it.
				DateTime dt = v is string t ? DateTime.Parse(t, inv) : Epoch.AddDays(Convert.ToDouble(v, inv));
				TimeSpan since = dt - Epoch;
				w.Write((byte)8); w.Write(since.Days); w.Write((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).TotalMilliseconds * 0.3));
				break;
			}
			default:
			{
				byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
				w.Write((ushort)b.Length); w.Write(b);
				break;
			}
		}
	}

	/// <summary>
	/// An integer column's value; a datetime stored in it reads as SQL Server converts one to
	/// int: days since 1900, rounded.
	/// </summary>
	static long ToLong(object v)
	{
		var inv = CultureInfo.InvariantCulture;
		if (v is string s)
		{
			if (double.TryParse(s, NumberStyles.Float, inv, out double d))
				return (long)Math.Round(d);
			return (long)Math.Round((DateTime.Parse(s, inv) - Epoch).TotalDays, MidpointRounding.AwayFromZero);
		}
		return v is double x ? (long)Math.Round(x) : Convert.ToInt64(v, inv);
	}
}
