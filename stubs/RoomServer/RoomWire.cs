// Replacement of the multiplay room server: its wire, one JSON message a line, shared by the server and the client stand-in (MyPhoton).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>One line of the room server's wire (fields left out when empty).</summary>
public class RoomWire
{
	public string op;
	public string room;
	public string json;
	public string player;
	public int pid;
	public int idx;
	public int type;
	public bool start;
	public RoomWire[] list;

	private static readonly JsonSerializerOptions sOptions = new JsonSerializerOptions
	{
		IncludeFields = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
	};

	/// <summary>The message as one line, ending with its newline.</summary>
	public string ToLine()
	{
		return JsonSerializer.Serialize(this, sOptions) + "\n";
	}

	/// <summary>A line as a message; null when it is not one (it is then ignored).</summary>
	public static RoomWire Parse(string line)
	{
		try { return JsonSerializer.Deserialize<RoomWire>(line, sOptions); }
		catch (JsonException) { return null; }
	}
}
