// Stand-in for the device side of Unity: Application, network reachability and the location service.
// What the device would answer (the network state, the user's location switch, the fix, a failure)
// comes from settings the host sets; a fix arrives a few frames after Start, as on a device.
namespace UnityEngine
{
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application
	{
		public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		public static string persistentDataPath = System.IO.Path.GetTempPath();
		public static string temporaryCachePath = System.IO.Path.GetTempPath();
	}

	public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }

	public struct LocationInfo
	{
		public float latitude;
		public float longitude;
		public double timestamp;
	}

	public class LocationService
	{
		/// <summary>Device setting: the user's location switch.</summary>
		public bool isEnabledByUser { get; set; } = true;
		/// <summary>Device setting: the fix the device reports; none makes the service fail.</summary>
		public LocationInfo? DeviceFix;
		/// <summary>Device setting: the device fails to get a fix.</summary>
		public bool DeviceFails;
		/// <summary>Device setting: frames from Start to the fix.</summary>
		public int FramesToFix = 3;

		private int mFrames;
		public LocationServiceStatus status { get; private set; }
		public LocationInfo lastData { get; private set; }

		public void Start()
		{
			if (status == LocationServiceStatus.Running || status == LocationServiceStatus.Initializing) return;
			status = LocationServiceStatus.Initializing;
			mFrames = 0;
		}
		public void Stop() { status = LocationServiceStatus.Stopped; }

		internal void Tick()
		{
			if (status != LocationServiceStatus.Initializing || ++mFrames < FramesToFix) return;
			if (DeviceFails || DeviceFix == null || !isEnabledByUser)
			{
				status = LocationServiceStatus.Failed;
				return;
			}
			LocationInfo fix = DeviceFix.Value;
			fix.timestamp = Time.time;
			lastData = fix;
			status = LocationServiceStatus.Running;
		}
	}

	public static partial class Input
	{
		public static LocationService location { get; private set; }
		static Input() { ResetDevice(); }
		/// <summary>A new device with default settings.</summary>
		public static void ResetDevice()
		{
			location = new LocationService();
			EngineLoop.BeforeFrame -= TickLocation;
			EngineLoop.BeforeFrame += TickLocation;
		}
		private static void TickLocation() { location.Tick(); }
	}
}
