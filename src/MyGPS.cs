/*
 * Runs one persistent location lookup and fetches a static map image. StartGPS arms a timer and
 * sets BUSY; Update then polls each frame, starting the location service when needed and settling
 * into SUCCESS, FAILED or a disabled state. RequestGoogleMap loads an image into GoogleMapTex
 * through a coroutine.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Globalization;

public class MyGPS : GR.MonoSingleton<MyGPS>
{
	public enum EState
	{
		NOP,
		DISABLED1,
		DISABLED2,
		BUSY,
		SUCCESS,
		TIME_OUT,
		FAILED,
		NUM,
	}

	const double equationalRaius = 6378137.0;
	const double polarRadius = 6356752.314245;
	const double eSquared = 0.006694379990197585;
	const double numerator = 6335439.327292461;

	private EState mState = EState.NOP;
	/// <summary>
	/// TIME_OUT is never stored: it is derived on read while mState is BUSY and the timer has
	/// reached zero.
	/// </summary>
	public EState State { 
		get
		{ 
			if( mState == EState.BUSY && mTimeOut <= 0f )
				return EState.TIME_OUT;
			return mState;
		}

		private set
		{ 
			mState = value;
		}
	}

	void Update()
	{
		// Reads State rather than mState, so an expired timer stops polling; StopGPS then stops
		// the service.
		if (State != EState.BUSY)
		{
			return;
		}
		if (Application.internetReachability == NetworkReachability.NotReachable)
		{
			DebugUtility.LogWarning("GPS network not reachable"); 
			State = EState.FAILED;
			Input.location.Stop();
			return;
		}

		// A running service already holds a fix, so it is taken before the permission checks
		// below.
		if (Input.location.status == LocationServiceStatus.Running)
		{
			LastLocation = Input.location.lastData;
			State = EState.SUCCESS;
			Input.location.Stop();
			return;
		}
		if (Input.location.status == LocationServiceStatus.Failed)
		{
			DebugUtility.LogWarning("GPS failed");
			State = EState.FAILED;
			Input.location.Stop();
			return;
		}
		// Returning here skips the timer step, so time spent WAITING does not count toward the
		// timeout.
		EnableGPS.EState localState = EnableGPS.Exec();
		if (localState == EnableGPS.EState.WAITING)
		{
			return;
		}
		if (localState != EnableGPS.EState.GPS_ON)
		{
			State = EState.DISABLED1;
			return;
		}
		if (Input.location.isEnabledByUser == false)
		{
			State = EState.DISABLED2;
			return;
		}
		// With the default of 30, about 30 seconds of frames that reach this line make State
		// report TIME_OUT.
		if (mTimeOut > -1f)
		{
			mTimeOut -= Time.deltaTime;
		}
		// The service is started only from Stopped, so an initializing service is simply polled
		// again next frame.
		if (Input.location.status == LocationServiceStatus.Stopped)
		{
			Input.location.Start();
		}
	}

	protected override void Initialize()
	{
		DontDestroyOnLoad(this);
	}
	protected override void Release() { }

	private float mTimeOut = 0;

	public bool StartGPS( float timeOut = 30 )
	{
		State = EState.BUSY;
		mTimeOut = timeOut;
		return true;
	}
	public void StopGPS()
	{
		Input.location.Stop();
		State = EState.NOP;
	}

	private LocationInfo LastLocation{ get; set; }
	public float Latitude{ get{ return LastLocation.latitude; } }
	public float Longitude{ get{ return LastLocation.longitude; } }

	/// <summary>
	/// Approximates distance on a flat patch at the mean latitude: the latitude difference is
	/// scaled by the meridian radius, the longitude difference by the prime vertical radius times
	/// cos(mean latitude), and the two are combined by Pythagoras, so identical points give 0.
	/// </summary>
	public double CalcDistance(LocationInfo loc1, LocationInfo loc2)
	{
		double longitude = loc1.longitude * Math.PI / 180d;
		double latitude = loc1.latitude * Math.PI / 180d;
		double longitude1 = loc2.longitude * Math.PI / 180d;
		double latitude1 = loc2.latitude * Math.PI / 180d;
		double latt = latitude - latitude1;
		double long1 = longitude - longitude1;
		double average = (latitude + latitude1) / 2d;
		double sinSquared = Math.Sin( average ); 
		double s = Math.Sqrt(1d - eSquared * sinSquared * sinSquared);
		double meridianRadiusOfCurvature =  numerator/(s * s * s);
		double primeVerticalRadiusOfCurvature = equationalRaius/s;
		double distanceX = latt * meridianRadiusOfCurvature;
		double distanceY= long1 * primeVerticalRadiusOfCurvature * Math.Cos(average);
		return Math.Sqrt(distanceY * distanceY + distanceX * distanceX);
	}

	public bool IsLoadingGoogleMapTex{ get; private set; }
	public Texture2D GoogleMapTex{ get; private set; }
	private double mGoogleMapLati = 0;
	private double mGoogleMapLong = 0;

	/// <summary>
	/// While a request is in flight, a new call returns true without storing its coordinates, so
	/// that request is dropped.
	/// </summary>
	public bool RequestGoogleMap( double lat , double lon )
	{
		if( IsLoadingGoogleMapTex )
		{
			return true;
		}
		IsLoadingGoogleMapTex = true;
		mGoogleMapLati = lat;
		mGoogleMapLong = lon;
		StartCoroutine( RequestGoogleMapCore() );
		return true;
	}

	IEnumerator RequestGoogleMapCore()
	{
		string url = "http://maps.googleapis.com/maps/api/staticmap";
		
		// Set the center.
		string qs = "?center=" + string.Format( CultureInfo.InvariantCulture, "{0},{1}" , mGoogleMapLati , mGoogleMapLong );

		int zoom = 13;
		string mapType = "RoadMap";
		int size = 512;
		bool doubleResolution = false;
		qs += "&zoom=" + zoom.ToString ();
		qs += "&size=" + string.Format ("{0}x{0}", size);
		qs += "&scale=" + (doubleResolution ? "2" : "1");
		qs += "&maptype=" + mapType.ToString ().ToLower ();
		qs += "&sensor=false";
		WWW www = new WWW(url + qs );
		yield return www;

		// On error the old GoogleMapTex is kept; on success it is destroyed before replacement so
		// its memory is freed.
		if ( www.error != null )
		{
			DebugUtility.Log("[GPS GoogleMap] " + www.error);
			DebugUtility.Log(url + qs );
		}
		else
		{
			if (GoogleMapTex != null) Destroy(GoogleMapTex);
			GoogleMapTex = new Texture2D(size, size);
			GoogleMapTex.LoadImage(www.bytes);
		}
		www.Dispose();
		IsLoadingGoogleMapTex = false;
		yield break;

	}
}
