/*
 * Parses a printf-style expression, a quoted format string followed by an argument list, and tells
 * which placeholder a named argument uses and whether that placeholder is numeric. The constructor
 * splits the input at the first and last double quote into Format and Arguments. A lookup turns
 * the argument name into a placeholder number by counting commas, then finds that placeholder's
 * '%' in Format. It matches the text there against the table, trying 4, then 3, then 2 characters.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Format
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;

	public class PrintfFormat
	{
		public string Format { get; private set; }
		
		public string Arguments { get; private set; }

		/// <summary>
		/// Only exact keys match, so a spec with flags or width such as "%5d" yields No, because
		/// neither "%5d" nor "%5" is a key.
		/// </summary>
		private readonly IDictionary<string, PlaceHolderType> placeHolders =
			new Dictionary<string, PlaceHolderType>
				{
					{"%hhd", PlaceHolderType.hhd},
					{"%hd", PlaceHolderType.hd},
					{"%hi", PlaceHolderType.hi},
					{"%ho", PlaceHolderType.ho},
					{"%hu", PlaceHolderType.hu},
					{"%hx", PlaceHolderType.hx},
					{"%hX", PlaceHolderType.hX},
					{"%ld", PlaceHolderType.ld},
					{"%li", PlaceHolderType.li},
					{"%lo", PlaceHolderType.lo},
					{"%lu", PlaceHolderType.lu},
					{"%lx", PlaceHolderType.lx},
					{"%lX", PlaceHolderType.lX},
					{"%Le", PlaceHolderType.Le},
					{"%LE", PlaceHolderType.LE},
					{"%Lf", PlaceHolderType.Lf},
					{"%Lg", PlaceHolderType.Lg},
					{"%LG", PlaceHolderType.LG},
					{"%_a", PlaceHolderType._a},
					{"%_c", PlaceHolderType._c},
					{"%_C", PlaceHolderType._C},
					{"%_e", PlaceHolderType._e},
					{"%_E", PlaceHolderType._E},
					{"%_f", PlaceHolderType._f},
					{"%_F", PlaceHolderType._F},
					{"%_g", PlaceHolderType._g},
					{"%_G", PlaceHolderType._G},
					{"%_s", PlaceHolderType._s},
					{"%_S", PlaceHolderType._S},
					{"%_v", PlaceHolderType._v},
					{"%a", PlaceHolderType.a},
					{"%A", PlaceHolderType.A},
					{"%c", PlaceHolderType.c},
					{"%d", PlaceHolderType.d},
					{"%e", PlaceHolderType.e},
					{"%E", PlaceHolderType.E},
					{"%f", PlaceHolderType.f},
					{"%g", PlaceHolderType.g},
					{"%G", PlaceHolderType.G},
					{"%i", PlaceHolderType.i},
					{"%n", PlaceHolderType.n},
					{"%o", PlaceHolderType.o},
					{"%p", PlaceHolderType.p},
					{"%s", PlaceHolderType.s},
					{"%u", PlaceHolderType.u},
					{"%x", PlaceHolderType.x},
					{"%X", PlaceHolderType.X},
					{"%b", PlaceHolderType.b},
					{"%B", PlaceHolderType.B}
				};

		public PrintfFormat(string format)
		{
			ParseCompleteFormatString(format);
		}

		public PlaceHolderType GetPlaceHolderType(string argumentName = null)
		{
			// A name that is not found, or that has no comma before it, gives -1. The lookup then
			// finds no placeholder and returns No.
			var argumentIndex = GetArgumentindex(argumentName);
			return GetPlaceHolder(argumentIndex);
		}

		public bool IsNumeric(string argumentName = null)
		{
			var type = GetPlaceHolderType(argumentName);
			return IsNumeric(type);
		}

		public bool ContainsNumeric()
		{
			return GetAllPlaceHolders().Any(IsNumeric);
		}

		/// <summary>
		/// Only the plain d, f, i and u specifiers count; "%ld", "%hd" and "%x" are not numeric.
		/// </summary>
		private bool IsNumeric(PlaceHolderType placeHolderType)
		{
			switch (placeHolderType)
			{
				case PlaceHolderType.d:
				case PlaceHolderType.f:
				case PlaceHolderType.i:
				case PlaceHolderType.u:
					return true;
			}

			return false;
		}

		private IEnumerable<PlaceHolderType> GetAllPlaceHolders()
		{
			IList<PlaceHolderType> placeHolderTypes = new List<PlaceHolderType>();

			// An escaped "%%" is skipped whole and adds no entry.
			for (var integer = 0; integer < Format.Length; integer++)
			{
				if (Format[integer] == '%')
				{
					if (integer + 1 < Format.Length && Format[integer + 1] == '%')
					{
						integer++;
						continue;
					}

					// An unknown specifier adds No, which never counts as numeric.
					placeHolderTypes.Add(MatchPlaceHolder(integer));
				}
			}
			return placeHolderTypes;
		}

		/// <summary>
		/// Without an argument list or a name the first placeholder is used. Otherwise the number
		/// is the count of commas before the name, matched as a whole word; with the list ",a,b",
		/// b gives 2. A count of zero gives -1.
		/// </summary>
		private int GetArgumentindex(string argumentName)
		{
			if (string.IsNullOrEmpty(Arguments) || argumentName == null)
			{
				return 1;
			}

			var argumentMatch = Regex.Match(Arguments, "(?<!\\w)" + Regex.Escape(argumentName) + "(?!\\w)");
			var argumentIndex = argumentMatch.Success ? argumentMatch.Index : -1;

			var argumentNumber = 0;
			for (var index = 0; index < argumentIndex; index++)
			{
				if (Arguments[index] == ',')
				{
					argumentNumber++;
				}
			}

			return argumentNumber == 0 ? -1 : argumentNumber;
		}

		private PlaceHolderType GetPlaceHolder(int placeHolderIndex)
		{
			var placeHolderCount = 0;
			var outerIndex = 0;
			// When no placeholder has the wanted number, the loop ends at Format.Length and the
			// match gives No. An escaped "%%" is skipped whole and not counted.
			for (; outerIndex < Format.Length; outerIndex++)
			{
				if (Format[outerIndex] == '%')
				{
					if (outerIndex + 1 < Format.Length && Format[outerIndex + 1] == '%')
					{
						outerIndex++;
						continue;
					}

					placeHolderCount++;

					// The break leaves outerIndex on the wanted '%', which is where
					// MatchPlaceHolder starts.
					if (placeHolderCount == placeHolderIndex)
					{
						break;
					}
				}
			}

			return MatchPlaceHolder(outerIndex);
		}

		private PlaceHolderType MatchPlaceHolder(int placeHolderStartIndex)
		{
			var result = PlaceHolderType.No;
			
			// Longer keys are tried first, so "%hhd" is not read as "%hh". For Format "\"%d\"",
			// matching at index 1 skips the 4-character try for lack of length. The 3-character
			// text "%d\"" is no key, so "%d" gives d.
			if (Format.Length >= placeHolderStartIndex + 4)
			{
				result = MatchPlaceHolder(placeHolders, Format.Substring(placeHolderStartIndex, 4));
			}
			
			if (result == PlaceHolderType.No && Format.Length >= placeHolderStartIndex + 3)
			{
				result = MatchPlaceHolder(placeHolders, Format.Substring(placeHolderStartIndex, 3));
			}
			
			if (result == PlaceHolderType.No && Format.Length >= placeHolderStartIndex + 2)
			{
				result = MatchPlaceHolder(placeHolders, Format.Substring(placeHolderStartIndex, 2));
			}
			
			return result;
		}

		private PlaceHolderType MatchPlaceHolder(
			IDictionary<string, PlaceHolderType> dictionary, string potentialPlaceHolder)
		{
			if (dictionary.ContainsKey(potentialPlaceHolder))
			{
				return dictionary[potentialPlaceHolder];
			}
			return PlaceHolderType.No;
		}

		private void ParseCompleteFormatString (string completeFormatString)
		{
			// For "\"%d of %u\", a, b", Format is "\"%d of %u\"" and Arguments is ", a, b", so b
			// maps to the second placeholder, %u. With no quote at all, Substring receives -1 and
			// throws, and the catch leaves both parts empty.
			var startFormat = completeFormatString.IndexOf('"');
			var startArguments = completeFormatString.LastIndexOf('"') + 1;
			
			try
			{
				// Format runs from the first quote to the last one, both included.
				Format = completeFormatString.Substring(startFormat, startArguments - startFormat);
				// Arguments is null when nothing follows the last quote, and the first placeholder
				// is then used for any name.
				Arguments = (completeFormatString.Length == startArguments) ? null : completeFormatString.Substring(startArguments, completeFormatString.Length - startArguments);
			}
			catch (System.ArgumentOutOfRangeException)
			{
				Format = string.Empty;
				Arguments = string.Empty;
			}
		}
	}
}
