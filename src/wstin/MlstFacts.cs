using System;
using System.Collections.Generic;
using System.Text;

namespace wstin
{
	/// <summary>
	/// Contains MLST/MLSD and OPTS MLST fact mappings and helper functions.
	/// </summary>
	internal static class MlstFacts
	{
		/// <summary>
		/// Checks whether the original mlst bits contain the test fact.
		/// </summary>
		/// <param name="originalMlstBits">Original mlst bits.</param>
		/// <param name="testFact">Test mlst bits.</param>
		/// <returns>Returns whether the original mlst bits contain the test fact.</returns>
		public static bool HasFact(NamedMlsxFacts originalMlstBits, NamedMlsxFacts testFact)
		{
			// A combined flag counts only if all its bits are set, so None (0) is always reported
			// as present.
			return (originalMlstBits & testFact) == testFact;
		}

		/// <summary>
		/// Parses FTP MLST option to enumeration of MLST bits.
		/// </summary>
		/// <param name="mlstOption">FTP MLST option to parse.</param>
		/// <returns>Returns the MLST bits enumeration.</returns>
		public static NamedMlsxFacts ParseFacts(string mlstOption)
		{
			NamedMlsxFacts mlstBits = NamedMlsxFacts.None;
			string[] lines = mlstOption.Split(';');

			foreach (string line in lines)
			{
				NamedMlsxFacts namedFactFlag;

				// Unknown names and the empty part after a trailing ';' are skipped silently. Case
				// is ignored, so "size;TYPE;" sets Size and Type.
				if (FactSynonyms.TryGetValue(line, out namedFactFlag))
				{
					mlstBits |= namedFactFlag;
				}
			}
			return mlstBits;
		}

		/// <summary>
		/// Converts MLST bits to string representation for FTP response to MLST option.
		/// </summary>
		/// <param name="facts">MLST bits to convert to MLST option string.</param>
		/// <returns>Returns string representation of an FTP response to MLST option.</returns>
		public static string FormatFacts(NamedMlsxFacts facts)
		{
			StringBuilder sb = new StringBuilder();
			// Every fact is listed; the ones that are enabled get a '*' mark, as in
			// "Type*;Modify*;Create*;Win32.ea;Size*;".
			foreach (var pair in FactSynonyms)
			{
				sb.Append(pair.Key);
				if (HasFact(facts, pair.Value))
				{
					sb.Append('*');
				}
				sb.Append(';');
			}
			return sb.ToString();
		}

		/// <summary>
		///  Default facts bearing MLST bits on listing files for newly connected client.
		/// </summary>
		public static readonly NamedMlsxFacts DefaultFacts = NamedMlsxFacts.Type | NamedMlsxFacts.Modify | NamedMlsxFacts.Create | NamedMlsxFacts.Size;

		/// <summary>
		/// MLST facts the FtpServer is able to report.
		/// </summary>
		public static readonly NamedMlsxFacts[] SupportedFacts = new NamedMlsxFacts[] { NamedMlsxFacts.Type, NamedMlsxFacts.Modify, NamedMlsxFacts.Create, NamedMlsxFacts.Size, NamedMlsxFacts.EAttributes };

		/// <summary>
		/// MLST facts to keywords mapping.
		/// </summary>
		private static readonly Dictionary<string, NamedMlsxFacts> FactSynonyms = new Dictionary<string, NamedMlsxFacts>(StringComparer.OrdinalIgnoreCase)
		{
			{"Type", NamedMlsxFacts.Type},
			{"Modify", NamedMlsxFacts.Modify},
			{"Create", NamedMlsxFacts.Create},
			{"Win32.ea", NamedMlsxFacts.EAttributes},
			{"Size", NamedMlsxFacts.Size},
		};

		/// <summary>
		/// Keep this in step with FactSynonyms; GetFactTag throws for any fact missing here.
		/// </summary>
		private static readonly Dictionary<NamedMlsxFacts, string> FactTags = new Dictionary<NamedMlsxFacts, string>()
		{
			{NamedMlsxFacts.Type, "Type"},
			{NamedMlsxFacts.Modify, "Modify"},
			{NamedMlsxFacts.Create, "Create"},
			{NamedMlsxFacts.EAttributes, "Win32.ea"},
			{NamedMlsxFacts.Size, "Size"},
		};

		public static string GetOptionsResponse(NamedMlsxFacts availableFacts)
		{
			var builder = new StringBuilder("MLST OPTS");
			// no requested facts - write no optional space
			if (availableFacts != NamedMlsxFacts.None)
				builder.Append(' ');

			foreach (var fact in SupportedFacts)
			{
				if (!HasFact(availableFacts, fact))
					continue;

				builder.Append(GetFactTag(fact));
				builder.Append(';');
			}

			return builder.ToString();
		}

		public static string GetFactTag(NamedMlsxFacts fact)
		{
			string tag;
			if (!FactTags.TryGetValue(fact, out tag))
			{
				// Combined or unknown flags are not keys here, so only single supported facts may
				// be passed in.
				throw new NotSupportedException(string.Format("Unsupported fact {0}.", (int)fact));
			}
			return tag;
		}

	}
}
