/*
 * Converts between item monikers and a "name || id" text form. Serialise writes the name, the
 * delimiter and the id with a space on each side. The Guid and string variants parse that text
 * back by splitting at the last delimiter and trimming the space next to it. Text without a
 * delimiter is read as a bare id with an empty name, and null or empty text gives no moniker at
 * all.
 */
using System;

namespace PriraTor.Connectors.Norvetra.Library
{
	public abstract class ItemMonikerBase<T>
	{
		public const string DELIMITER = "||";
		public const int DELIMITER_SIZE = 2;

		public string Name { get; set; }

		public T Id { get; set; }

		public string Serialise()
		{
			return $"{Name} {DELIMITER} {Id}";
		}
	}

	public class ItemMonikerGuid : ItemMonikerBase<Guid?>
	{
		public static ItemMonikerGuid DeserialiseOrNull(string moniker_string)
		{
			if (string.IsNullOrEmpty(moniker_string))
			{
				return null;
			}

			return Deserialise(moniker_string);
		}

		private static ItemMonikerGuid Deserialise(string moniker_string)
		{
			string name;
			Guid? id;

			// LastIndexOf lets the name itself contain "||": for "a||b || x" the name is "a||b". A
			// null Id serialises as "Name || ", whose id part trims to empty and parses back to
			// null.
			var pos = moniker_string.LastIndexOf(DELIMITER);
			if (pos > -1)
			{
				name = moniker_string.Substring(0, pos).TrimEnd();
				id = TryParseGuidAllowingNull(moniker_string.Substring(pos + DELIMITER_SIZE).TrimStart());
			}
			else
			{
				name = "";
				// Without a delimiter the whole text must be an id, so a plain name throws
				// ArgumentException here.
				id = TryParseGuidAllowingNull(moniker_string);
			}

			return new ItemMonikerGuid
			{
				Name = name,
				Id = id
			};
		}

		internal static Guid? TryParseGuidAllowingNull(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return null;
			}

			// Format "D" accepts only the hyphenated form without braces; other text throws rather
			// than returning null, so only empty input maps to null.
			if (Guid.TryParseExact(input, "D", out var result))
			{
				return result;
			}

			throw new ArgumentException("Value '" + input + "' is not a valid ID.");
		}
	}

	public class ItemMonikerString : ItemMonikerBase<string>
	{
		public static ItemMonikerString DeserialiseOrNull(string moniker_string)
		{
			if (string.IsNullOrEmpty(moniker_string))
			{
				return null;
			}

			return Deserialise(moniker_string);
		}

		private static ItemMonikerString Deserialise(string moniker_string)
		{
			string name, id;

			var pos = moniker_string.LastIndexOf(DELIMITER);
			if (pos > -1)
			{
				name = moniker_string.Substring(0, pos).TrimEnd();
				// Unlike the Guid variant, an empty id part stays an empty string here rather than
				// becoming null.
				id = moniker_string.Substring(pos + DELIMITER_SIZE).TrimStart();
			}
			else
			{
				name = "";
				id = moniker_string;
			}

			return new ItemMonikerString
			{
				Name = name,
				Id = id
			};
		}

		internal static string EnsureBlankValuesAsNull(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return null;
			}

			return input;
		}
	}
}
