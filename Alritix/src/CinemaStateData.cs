/*
 * One cinema screen as CinemaCodec writes and reads it: its file, placement, playback state and
 * optional room bounds.
 */
namespace Alritix;

public sealed class CinemaStateData
{
	public string Name;
	public int Revision;
	public bool Enabled;
	public string FileName = "";
	public string Sha256 = "";
	public long FileSize;
	public int AssetPort;
	public string AssetBaseUrl = "";
	public float CenterX, CenterY, CenterZ;
	public float Width, Height, YawDegrees;
	public float AudioRange;
	public int Volume;
	public int MaxDecodeWidth, MaxDecodeHeight;
	public bool AutoPlay, Loop, Playing;
	public long PositionMilliseconds;
	public long ServerUtcMilliseconds;
	public bool HasRoom;
	public float RoomMinX, RoomMinY, RoomMinZ, RoomMaxX, RoomMaxY, RoomMaxZ;
}
