/*
 * Serializes cinema screen state for the network and fills in screen geometry and room bounds from
 * a WorldEdit selection. WriteScreens and ReadScreens frame a count-prefixed list. Each entry
 * holds a name, the per-screen block from Write and Read, then a room flag and six room floats,
 * and reader and writer must keep this exact order. SetScreen and SetRoom change a CinemaStateData
 * in place and return false when the selection is unusable.
 */
namespace Alritix;
/// <summary>
/// Network and plugin codecs for cinema screen definitions.
/// </summary>
public static class CinemaCodec
{
	/// <summary>Hard cap for defined screens.</summary>
	public const int MaxScreens = 64;

	/// <summary>Write screen definitions with their names and rooms.</summary>
	public static void WriteScreens(BinaryWriter w, IReadOnlyList<CinemaStateData> screens)
	{
		// The writer enforces the same cap as the reader, so it never sends a list that
		// ReadScreens would reject.
		if (screens.Count > MaxScreens)
			throw new InvalidDataException("Too many cinema screens.");
		w.Write(screens.Count);
		foreach (var s in screens)
		{
			// Names are not checked on write, but the receiving ReadScreens throws on a name that
			// fails ValidName or repeats an earlier one.
			w.Write(s.Name);
			Write(w, s);
			w.Write(s.HasRoom);
			w.Write(s.RoomMinX);
			w.Write(s.RoomMinY);
			w.Write(s.RoomMinZ);
			w.Write(s.RoomMaxX);
			w.Write(s.RoomMaxY);
			w.Write(s.RoomMaxZ);
		}
	}

	/// <summary>Read screen definitions.</summary>
	public static CinemaStateData[] ReadScreens(BinaryReader r)
	{
		// The count is checked before the array is allocated, so a corrupt count cannot allocate
		// more than 64 entries.
		int count = r.ReadInt32();
		if (count < 0 || count > MaxScreens)
			throw new InvalidDataException("Invalid cinema screen count.");
		var screens = new CinemaStateData[count];
		// Duplicates are compared ignoring case, so "Main" and "main" cannot both appear in one
		// list.
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < count; i++)
		{
			string name = r.ReadString();
			if (!ValidName(name) || !names.Add(name))
				throw new InvalidDataException("Invalid cinema screen name.");
			var s = Read(r);
			s.Name = name;
			// The room fields are read even when HasRoom is false, because the writer always sends
			// them.
			s.HasRoom = r.ReadBoolean();
			s.RoomMinX = r.ReadSingle();
			s.RoomMinY = r.ReadSingle();
			s.RoomMinZ = r.ReadSingle();
			s.RoomMaxX = r.ReadSingle();
			s.RoomMaxY = r.ReadSingle();
			s.RoomMaxZ = r.ReadSingle();
			screens[i] = s;
		}
		return screens;
	}

	/// <summary>
	/// Accepts 1 to 32 characters, each an ASCII letter, digit, hyphen or underscore; null or empty
	/// fails.
	/// </summary>
	public static bool ValidName(string name)
	{
		if (string.IsNullOrEmpty(name) || name.Length > 32)
			return false;
		foreach (char c in name)
		{
			if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
				return false;
		}
		return true;
	}

	/// <summary>Turn a vertical 1xH or Wx1 footprint into screen geometry.</summary>
	public static bool SetScreen(
		CinemaStateData s,
		WorldEditSession selection,
		float viewerX,
		float viewerZ,
		out string error)
	{
		error = "Select opposite corners of a vertical screen using //pos1 and //pos2 (same X or same Z).";
		if (!selection.HasSelection)
			return false;
		selection.Bounds(out var min, out var max);
		// These are inclusive block spans, so a span of 0 means a single block thick on that axis.
		long dx = (long)max.X - min.X, dy = (long)max.Y - min.Y, dz = (long)max.Z - min.Z;
		// Height must span 1 to 255. Exactly one horizontal axis must have span 0, and the other
		// must span 1 to 255, so flat, horizontal or diagonal selections are rejected.
		if (dy <= 0 || dy >= 256 || ((dx != 0 || dz <= 0 || dz >= 256) && (dz != 0 || dx <= 0 || dx >= 256)))
			return false;
		// Worked example: min (10,64,20) and max (10,67,25) give dx 0, dy 3 and dz 5, so the
		// centre is (10.5, 66, 23), the height is 4 and the width is 6.
		s.CenterX = min.X + (dx + 1) * 0.5f;
		s.CenterY = min.Y + (dy + 1) * 0.5f;
		s.CenterZ = min.Z + (dz + 1) * 0.5f;
		s.Height = (float)(dy + 1);
		s.Width = (float)(Math.Max(dx, dz) + 1);
		// When dz is 0, the screen runs along X and faces Z; otherwise it faces X. The plane moves
		// 0.01 past the outer block face on the viewer's side, and the yaw turns it toward that
		// side. In the example, a viewer at X 12 gives CenterX 11.01 and a yaw of 90.
		if (dz == 0)
		{
			bool front = viewerZ >= s.CenterZ;
			s.CenterZ = front ? max.Z + 1.01f : min.Z - 0.01f;
			s.YawDegrees = front ? 0f : 180f;
		}
		else
		{
			bool right = viewerX >= s.CenterX;
			s.CenterX = right ? max.X + 1.01f : min.X - 0.01f;
			s.YawDegrees = right ? 90f : -90f;
		}
		// error is cleared only on success, so every false return carries the selection hint.
		error = null;
		return true;
	}

	/// <summary>Set an arbitrary rectangular cinema room from the current WorldEdit selection.</summary>
	public static bool SetRoom(CinemaStateData s, WorldEditSession selection)
	{
		if (!selection.HasSelection)
			return false;
		selection.Bounds(out var min, out var max);
		// The room must be at least two blocks along every axis.
		if (min.X == max.X || min.Y == max.Y || min.Z == max.Z)
			return false;
		s.RoomMinX = min.X;
		s.RoomMinY = min.Y;
		s.RoomMinZ = min.Z;
		// Adding 1 turns the inclusive block maximum into an exclusive bound: blocks 0 to 9 give a
		// room from 0 to 10.
		s.RoomMaxX = max.X + 1f;
		s.RoomMaxY = max.Y + 1f;
		s.RoomMaxZ = max.Z + 1f;
		s.HasRoom = true;
		return true;
	}

	/// <summary>
	/// Null strings are written as empty, so Read gives "" for them, never null. Read must take the
	/// fields in this order and with these types.
	/// </summary>
	public static void Write(BinaryWriter w, CinemaStateData s)
	{
		w.Write(s.Revision);
		w.Write(s.Enabled);
		w.Write(s.FileName ?? "");
		w.Write(s.Sha256 ?? "");
		w.Write(s.FileSize);
		w.Write(s.AssetPort);
		w.Write(s.AssetBaseUrl ?? "");
		w.Write(s.CenterX);
		w.Write(s.CenterY);
		w.Write(s.CenterZ);
		w.Write(s.Width);
		w.Write(s.Height);
		w.Write(s.YawDegrees);
		w.Write(s.AudioRange);
		w.Write(s.Volume);
		w.Write(s.MaxDecodeWidth);
		w.Write(s.MaxDecodeHeight);
		w.Write(s.AutoPlay);
		w.Write(s.Loop);
		w.Write(s.Playing);
		w.Write(s.PositionMilliseconds);
		w.Write(s.ServerUtcMilliseconds);
	}

	public static CinemaStateData Read(BinaryReader r) => new()
	{
		Revision = r.ReadInt32(),
		Enabled = r.ReadBoolean(),
		FileName = r.ReadString(),
		Sha256 = r.ReadString(),
		FileSize = r.ReadInt64(),
		AssetPort = r.ReadInt32(),
		AssetBaseUrl = r.ReadString(),
		CenterX = r.ReadSingle(),
		CenterY = r.ReadSingle(),
		CenterZ = r.ReadSingle(),
		Width = r.ReadSingle(),
		Height = r.ReadSingle(),
		YawDegrees = r.ReadSingle(),
		AudioRange = r.ReadSingle(),
		Volume = r.ReadInt32(),
		MaxDecodeWidth = r.ReadInt32(),
		MaxDecodeHeight = r.ReadInt32(),
		AutoPlay = r.ReadBoolean(),
		Loop = r.ReadBoolean(),
		Playing = r.ReadBoolean(),
		PositionMilliseconds = r.ReadInt64(),
		ServerUtcMilliseconds = r.ReadInt64()
	};
}
