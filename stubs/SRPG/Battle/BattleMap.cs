// Stand-in for the game's battle map: a Width x Height field of grids with heights, and path finding over it.
using System;
using System.Collections.Generic;

namespace SRPG
{
	/// <summary>One cell of the map; y is the map row (world z).</summary>
	[Serializable]
	public partial class Grid
	{
		public int x;
		public int y;
		public int height;
	}

	public partial class BattleMap
	{
		private Grid[] mGrids;

		/// <summary>Builds the grids from a quest's map: heights row by row (missing heights are 0).</summary>
		public BattleMap(QuestMapParam param)
		{
			MapID = param.mapID;
			BGMName = param.bgm;
			WinMonitorCondition = param.winActions;
			LoseMonitorCondition = param.loseActions;
			Width = Math.Max(param.width, 1);
			Height = Math.Max(param.height, 1);
			mGrids = new Grid[Width * Height];
			for (int i = 0; i < mGrids.Length; i++)
			{
				int h = param.heights != null && i < param.heights.Length ? param.heights[i] : 0;
				mGrids[i] = new Grid { x = i % Width, y = i / Width, height = h };
			}
		}

		public string MapID { get; private set; }
		public string BGMName { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		/// <summary>Actions the player side has to hold out to win; 0: no such condition (from the quest's map).</summary>
		public int WinMonitorCondition { get; private set; }
		/// <summary>Actions after which the player side loses; 0: no such condition (from the quest's map).</summary>
		public int LoseMonitorCondition { get; private set; }

		/// <summary>The grid at (x, y); null outside the map.</summary>
		public Grid this[int x, int y]
		{
			get
			{
				return 0 <= x && x < Width && 0 <= y && y < Height ? mGrids[x + y * Width] : null;
			}
		}

		/// <summary>
		/// Whether one step from a to b is allowed: a height difference of disableHeight or more blocks it
		/// (disableHeight 0 or less: no limit).
		/// </summary>
		public static bool CanStep(Grid a, Grid b, int disableHeight)
		{
			return disableHeight <= 0 || Math.Abs(a.height - b.height) < disableHeight;
		}

		/// <summary>
		/// Shortest path in 4-neighbour steps from start to goal, both included. Steps stay on grids whose
		/// walkableField value is 0 or more (no field: every grid) and honour the height limit. Null when
		/// there is no such path.
		/// </summary>
		public Grid[] FindPath(int startX, int startY, int goalX, int goalY, int disableHeight, GridMap<int> walkableField)
		{
			Grid start = this[startX, startY];
			Grid goal = this[goalX, goalY];
			if (start == null || goal == null || !IsWalkable(goal, walkableField))
			{
				return null;
			}
			Grid[] from = new Grid[mGrids.Length];
			bool[] seen = new bool[mGrids.Length];
			Queue<Grid> open = new Queue<Grid>();
			open.Enqueue(start);
			seen[start.x + start.y * Width] = true;
			while (open.Count > 0)
			{
				Grid g = open.Dequeue();
				if (g == goal)
				{
					List<Grid> path = new List<Grid>();
					for (Grid p = goal; p != null; p = from[p.x + p.y * Width])
					{
						path.Add(p);
					}
					path.Reverse();
					return path.ToArray();
				}
				for (int d = 0; d < 4; d++)
				{
					Grid n = this[g.x + StepX(d), g.y + StepY(d)];
					if (n == null || seen[n.x + n.y * Width] || !IsWalkable(n, walkableField) || !CanStep(g, n, disableHeight))
					{
						continue;
					}
					seen[n.x + n.y * Width] = true;
					from[n.x + n.y * Width] = g;
					open.Enqueue(n);
				}
			}
			return null;
		}

		/// <summary>Offsets of the four neighbours, in EUnitDirection order (+x, +y, -x, -y).</summary>
		public static int StepX(int d)
		{
			return d == 0 ? 1 : d == 2 ? -1 : 0;
		}

		public static int StepY(int d)
		{
			return d == 1 ? 1 : d == 3 ? -1 : 0;
		}

		private static bool IsWalkable(Grid g, GridMap<int> walkableField)
		{
			return walkableField == null || (walkableField.isValid(g.x, g.y) && walkableField.get(g.x, g.y) >= 0);
		}
	}
}
