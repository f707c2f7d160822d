/*
 * Runs the battle screen's Unity life cycle and places its camera each frame. Awake registers the
 * screen as Instance and prepares the marker lists, and Start begins loading the UI. Each Update
 * advances the state machine, multiplay, good-job handling and then the camera. LateUpdate lays
 * out popups and gauges against the camera placed in that same frame. The grid helpers map between
 * cells and world points, where a cell's centre sits half a unit inside it. The camera helpers
 * either snap the look-at target or set a goal that UpdateCamera moves toward at a fixed speed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GR;
using UnityEngine;

namespace SRPG
{
	/// <summary>
	/// The battle screen's life cycle, camera, grid coordinates and log queue.
	/// </summary>
	public partial class SceneBattle : Scene
	{
		private const float CAMERA_SPEED = 10f;

		private void Awake()
		{
			// The instance is registered here, before Start, so other components can reach the
			// screen from their own Start.
			Instance = this;
			mBattle.UnitsBuilt += OnUnitsBuilt;
			for (int i = 0; i < mUnitMarkers.Length; i++)
			{
				// The array is sized in its field initializer but holds only nulls until this
				// loop, so marker code must not run before Awake.
				mUnitMarkers[i] = new List<GameObject>();
			}
		}

		private void Start()
		{
			mStartCalled = true;
			StartCoroutine(LoadUIAsync());
		}

		/// <summary>Starts a quest; with no battle data it is built from the selected party and friend.</summary>
		public void StartQuest(string questID, Json_Battle jsonBtl = null)
		{
			// The auto-retry setting is taken once, when the quest starts, so a change made later
			// in this quest has no effect on it.
			mIsAutoRetry = GameUtility.Config_AutoRetry.Value;
			StartCoroutine(StartQuestAsync(questID, jsonBtl));
		}

		private void Update()
		{
			UpdateStateMachine();
			UpdateMultiPlay();
			UpdateGoodJob();
			// When mUpdateCameraPosition is off, the main camera keeps whatever transform other
			// code gives it.
			if (mUpdateCameraPosition)
			{
				UpdateCamera();
			}
		}

		private void LateUpdate()
		{
			Camera cam = Camera.main;
			if (cam != null)
			{
				LayoutPopups(cam);
				LayoutGauges(cam);
			}
		}

		private void OnDestroy()
		{
			DestroyUI();
			CleanupGoodJob();
			// A newer screen may already have replaced Instance, so it is cleared only when it
			// still points here.
			if (Instance == this)
			{
				Instance = null;
			}
		}

		/// <summary>What the UI's OK and back buttons ask of the current state.</summary>
		public void RequestStateChange(StateTransitionTypes req)
		{
			// Nothing happens while the current state has set no handler.
			if (mOnRequestStateChange != null)
			{
				mOnRequestStateChange(req);
			}
		}

		public bool IsPause()
		{
			return Time.timeScale <= 0f;
		}

		// Grid coordinates: a cell's centre is (x + 0.5, height, y + 0.5).

		public Vector3 CalcGridCenter(int x, int y)
		{
			// Without a height map every cell lies at height 0. For example, cell (3, 4) gives
			// (3.5, h, 4.5).
			float height = mHeightMap != null ? mHeightMap.get(x, y) : 0f;
			return new Vector3(x + 0.5f, height, y + 0.5f);
		}

		public Vector3 CalcGridCenter(Grid grid)
		{
			return CalcGridCenter(grid.x, grid.y);
		}

		public IntVector2 CalcCoord(Vector3 position)
		{
			// This is the inverse of CalcGridCenter. For example, (3.5, y, 4.5) maps to (3, 4),
			// and x = -0.2 floors to -1, not 0.
			return new IntVector2(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.z));
		}

		private void ShowWalkableGrids(GridMap<int> accessMap)
		{
			ShowWalkableGrids(accessMap, BattleCore.GridLayers.WALKABLE);
		}

		private void RemoveLog()
		{
			mBattle.RemoveLog();
		}

		// Camera: the target is a point on the map the camera looks at from mCameraDistance.

		public bool IsCameraMoving
		{
			get
			{
				// The property is true while a target goal is pending or while the distance has
				// not yet reached its goal.
				return mDesiredCameraTargetSet || !Mathf.Approximately(mCameraDistance, mDesiredCameraDistance);
			}
		}

		public void SetCameraTarget(float x, float z)
		{
			mCameraTarget.x = x;
			mCameraTarget.z = z;
			// Snapping cancels any pending interpolation, so UpdateCamera cannot pull the target
			// back toward an old goal. The target's y is kept.
			mDesiredCameraTargetSet = false;
		}

		public void SetCameraTarget(Vector3 position)
		{
			SetCameraTarget(position.x, position.z);
		}

		public void InterpCameraTarget(Vector3 position)
		{
			mDesiredCameraTarget = position;
			mDesiredCameraTargetSet = true;
		}

		public void InterpCameraTarget(TacticsUnitController controller)
		{
			if (controller != null)
			{
				InterpCameraTarget(controller.CenterPosition);
			}
		}

		private void InterpCameraTargetToCurrent()
		{
			InterpCameraTarget(FindUnitController(mBattle.CurrentUnit));
		}

		/// <summary>Follows the current unit again.</summary>
		private void ResetCameraTarget()
		{
			TacticsUnitController controller = FindUnitController(mBattle.CurrentUnit);
			if (controller != null)
			{
				SetCameraTarget(controller.CenterPosition);
			}
			// The pending goal is cleared even when the current unit has no controller, which
			// leaves the target where it was.
			mDesiredCameraTargetSet = false;
		}

		public void InterpCameraDistance(float distance)
		{
			mDesiredCameraDistance = distance;
		}

		private void InterpCameraOffset(GameObject offset)
		{
			SetCameraOffset(offset != null ? offset.transform : null);
		}

		private void SetCameraOffset(Transform offset)
		{
			mCameraOffset = offset;
		}

		private void SetMoveCamera()
		{
			InterpCameraOffset(GameSettings.Instance.Quest.MoveCamera);
			InterpCameraTargetToCurrent();
		}

		/// <summary>Moves the target and distance toward what was asked, then places the main camera.</summary>
		private void UpdateCamera()
		{
			// The same step limits both the target's move and the distance's change. For example,
			// at 0.02 s per frame both move at most 0.2 units.
			float step = CAMERA_SPEED * Time.deltaTime;
			if (mDesiredCameraTargetSet)
			{
				mCameraTarget = Vector3.MoveTowards(mCameraTarget, mDesiredCameraTarget, step);
				// MoveTowards lands exactly on the goal once it is within one step, so this flag
				// does become false.
				mDesiredCameraTargetSet = mCameraTarget != mDesiredCameraTarget;
			}
			// The distance keeps moving even when there is no main camera.
			mCameraDistance = Mathf.MoveTowards(mCameraDistance, mDesiredCameraDistance, step);
			Camera cam = Camera.main;
			if (cam == null)
			{
				return;
			}
			Quaternion rotation = mCameraOffset != null ? mCameraOffset.rotation : Quaternion.Euler(45f, 0f, 0f);
			cam.transform.rotation = rotation;
			// The camera is pulled back from the target along its view direction. With the default
			// 45° pitch and a distance of 10, it sits about 7.07 above and 7.07 behind the target.
			cam.transform.position = mCameraTarget - rotation * Vector3.forward * mCameraDistance;
		}
	}
}
