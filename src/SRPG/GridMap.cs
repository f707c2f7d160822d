namespace SRPG
{
	/// <summary>A value per cell of a w x h map; cells outside it read as default and ignore writes.</summary>
	public class GridMap<T>
	{
		public readonly int w;
		public readonly int h;
		public readonly T[] data;

		public GridMap(int w, int h)
		{
			this.w = w;
			this.h = h;
			data = new T[w * h];
		}

		public bool isValid(int x, int y)
		{
			return 0 <= x && x < w && 0 <= y && y < h;
		}

		public T get(int x, int y)
		{
			return isValid(x, y) ? data[x + y * w] : default(T);
		}

		public void set(int x, int y, T value)
		{
			if (isValid(x, y))
			{
				data[x + y * w] = value;
			}
		}

		public void fill(T value)
		{
			for (int i = 0; i < data.Length; ++i)
			{
				data[i] = value;
			}
		}

		public GridMap<T> clone()
		{
			GridMap<T> copy = new GridMap<T>(w, h);
			data.CopyTo(copy.data, 0);
			return copy;
		}
	}
}
