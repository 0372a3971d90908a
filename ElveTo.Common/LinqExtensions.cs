using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElveTo.Common
{
	public static class LinqExtensions
	{
		/// <summary>
		/// Determines whether a set of values contains a given value.
		/// Suitable for use when comparing an int field to a set of enum values.
		/// </summary>
		public static bool In<T>(this T source, params T[] values) where T : struct
		{
			return values.Contains(source);
		}

		/// <summary>
		/// Creates a concatenated string from the values within <paramref name="source"/> using
		/// ' and ' in place of a comma between the final two items.
		/// </summary>
		public static string JoinAnd<T>(this IEnumerable<T> source)
		{
			var list = source.ToList();
			switch (list.Count)
			{
				case 0:
					return "";

				case 1:
					return list.First().ToString();

				case 2:
					return string.Join(" and ", list);

				default:
				{
					var front = list.GetRange(0, list.Count - 1);
					var back = list[list.Count - 1];

					// Three or more items get a serial comma, e.g. [a, b, c] gives "a, b, and c".
					return $"{string.Join(", ", front)}, and {back}";	
				}
			}
		}

		/// <summary>
		/// Creates batches across a sequence of provided partition <paramref name="size"/>.
		/// </summary>
		public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> sequence, int size)
		{
			// A size of zero or less never fills a batch, so everything is returned as one final
			// batch; a negative size throws here.
			List<T> list = new List<T>(size);

			foreach (var item in sequence)
			{
				list.Add(item);

				if (list.Count == size)
				{
					yield return list;
					// A fresh list per batch keeps already yielded batches from changing as
					// enumeration continues.
					list = new List<T>(size);
				}
			}

			// The final batch may hold fewer than size items; an empty sequence yields no batches.
			if (list.Count > 0)
			{
				yield return list;
			}
		}

		public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source) => new HashSet<T>(source);

		public static async Task<T[]> ToArrayAsync<T>(this IEnumerable<Task<T>> source) => await Task.WhenAll(source);
	}
}
