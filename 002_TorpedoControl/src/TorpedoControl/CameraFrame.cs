/*
 * Stores and loads a single camera frame as one binary file in a folder. Write builds a temporary
 * file and then swaps it into the final path, so a partly written file never sits there. Write and
 * Read both run Validate, and Matches decides whether a loaded frame answers the current
 * CameraRequest.
 */
namespace TorpedoControl;

using System.IO;

/// <summary>Single latest complete frame. The frame id is public, but the body is admitted only by a live request.</summary>
public sealed record CameraFrame(string Session, string RequestId, long CameraId, DateTime Utc,
    int Width, int Height, byte[] Bgra)
{
	public const int MaxWidth = 640, MaxHeight = 640;
	const int Magic = 0x52495441;
	const string FileName = "camera-frame.bin";
	public static string PathAt(string folder) => Path.Combine(folder, FileName);
	public void Write(string folder)
	{
		Validate();
		Directory.CreateDirectory(folder);
		// The random suffix keeps concurrent writers in the same folder from sharing one temporary
		// file.
		string destination = PathAt(folder), temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var stream = File.Create(temporary))
			using (var writer = new BinaryWriter(stream))
			{
				// The layout is magic, format version 1, two length-prefixed strings, camera id,
				// UTC ticks, width, height, byte count and pixel bytes, and Read expects exactly
				// this order.
				writer.Write(Magic); writer.Write(1); writer.Write(Session); writer.Write(RequestId);
				writer.Write(CameraId); writer.Write(Utc.Ticks);
				writer.Write(Width); writer.Write(Height); writer.Write(Bgra.Length); writer.Write(Bgra);
			}
			if (File.Exists(destination)) File.Replace(temporary, destination, null);
			else File.Move(temporary, destination);
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}
	public static CameraFrame Read(string folder)
	{
		using var stream = new FileStream(PathAt(folder), FileMode.Open, FileAccess.Read,
			FileShare.ReadWrite | FileShare.Delete);
		// A 640x640 BGRA body is 1,638,400 bytes, plus 512 for the header, so oversized files are
		// rejected before anything is parsed.
		if (stream.Length > MaxWidth * MaxHeight * 4 + 512) throw new IOException("Кадр слишком большой");
		using var reader = new BinaryReader(stream);
		if (reader.ReadInt32() != Magic || reader.ReadInt32() != 1) throw new IOException("Неизвестный формат кадра");
		string session = reader.ReadString(), request = reader.ReadString();
		long camera = reader.ReadInt64();
		DateTime utc = new(reader.ReadInt64(), DateTimeKind.Utc);
		int width = reader.ReadInt32(), height = reader.ReadInt32(), length = reader.ReadInt32();
		// The stored count must equal width*height*4 (320x240 needs 307200), so ReadBytes never
		// allocates for an arbitrary count.
		if (width is < 1 or > MaxWidth || height is < 1 or > MaxHeight || length != width * height * 4)
			throw new IOException("Неверный размер кадра");
		var frame = new CameraFrame(session, request, camera, utc, width, height, reader.ReadBytes(length));
		// A truncated file makes ReadBytes return fewer bytes, and Validate then rejects the short
		// body.
		frame.Validate(); return frame;
	}
	/// <summary>
	/// A frame counts only for an enabled request with the same session, request id and camera, and
	/// only if its timestamp is within 3 seconds of now, either way.
	/// </summary>
	public bool Matches(CameraRequest request, DateTime now) => request.Enabled && Session == request.Session
		&& RequestId == request.Id && CameraId == request.CameraId && Math.Abs((now - Utc).TotalSeconds) < 3;
	void Validate()
	{
		// Both ids must be exactly 32 characters.
		if (Session.Length != 32 || RequestId.Length != 32 || Width is < 1 or > MaxWidth
			|| Height is < 1 or > MaxHeight || Bgra.Length != Width * Height * 4)
			throw new IOException("Повреждённый кадр камеры");
	}
}
