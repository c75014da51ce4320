/*
 * Orders IComparable keys but reports equal keys as greater, so a sort never sees a tie.
 */
namespace Smart.Objetos
{
	public class DuplicateKeyComparer<TKey> : System.Collections.Generic.IComparer<TKey> where TKey : System.IComparable
	{
		public int Compare(TKey x, TKey y)
		{
			int result = x.CompareTo(y);

			return result == 0 ? 1 : result;
		}
	}
}
