/*
 * Maps the MLST fact names used on the wire to jrjmf values and back, ignoring case when reading
 * names. It turns a client's ';'-separated fact list into values, lists all known facts with a '*'
 * after the enabled ones, builds the "MLST OPTS" reply, and gives each fact's tag for listing
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace obdevio
{
    internal static class MlstFacts
    {
        /// <summary>
        /// The default set has four facts and leaves out Win32.ea.
        /// </summary>
        public static readonly jrjmf[] DefaultFacts = new jrjmf[4]
        {
      jrjmf.emtrs,
      jrjmf.zkfgx,
      jrjmf.qkxsv,
      jrjmf.twcui
        };
        private static readonly Dictionary<string, jrjmf> factsByName = new Dictionary<string, jrjmf>(StringComparer.OrdinalIgnoreCase)
        {
      {
        "Type",
        jrjmf.emtrs
      },
      {
        "Modify",
        jrjmf.zkfgx
      },
      {
        "Create",
        jrjmf.qkxsv
      },
      {
        "Win32.ea",
        jrjmf.kujww
      },
      {
        "Size",
        jrjmf.twcui
      }
        };
        private static readonly Dictionary<jrjmf, string> namesByFact = new Dictionary<jrjmf, string>()
        {
      {
        jrjmf.emtrs,
        "Type"
      },
      {
        jrjmf.zkfgx,
        "Modify"
      },
      {
        jrjmf.qkxsv,
        "Create"
      },
      {
        jrjmf.kujww,
        "Win32.ea"
      },
      {
        jrjmf.twcui,
        "Size"
      }
        };

        /// <summary>
        /// Names are matched ignoring case. Unknown or empty pieces are dropped, and repeats are
        /// kept. For example, "size;type;foo;" gives Size then Type.
        /// </summary>
        public static jrjmf[] ParseFacts(string value)
        {
            List<jrjmf> facts = new List<jrjmf>();
            foreach (string key in value.Split(';'))
            {
                jrjmf fact;
                if (MlstFacts.factsByName.TryGetValue(key, out fact))
                    facts.Add(fact);
            }
            return facts.ToArray();
        }

        /// <summary>
        /// Every known fact name is written with a trailing ';'. Enabled facts get '*' before the
        /// ';', so with the defaults "Win32.ea;" is the only entry without a star.
        /// </summary>
        public static string FormatFacts(jrjmf[] facts)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, jrjmf> keyValuePair in MlstFacts.factsByName)
            {
                stringBuilder.Append(keyValuePair.Key);
                if (Array.IndexOf(facts, keyValuePair.Value) >= 0)
                    stringBuilder.Append('*');
                stringBuilder.Append(';');
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The space after "MLST OPTS" is added only when facts are listed, so an empty set gives
        /// exactly "MLST OPTS".
        /// </summary>
        public static string GetOptionsResponse(jrjmf[] facts)
        {
            StringBuilder stringBuilder = new StringBuilder("MLST OPTS");
            if (facts.Length != 0)
                stringBuilder.Append(' ');
            foreach (jrjmf fact in facts)
            {
                stringBuilder.Append(GetFactTag(fact));
                stringBuilder.Append(';');
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// A value with no known name gives "Unknown." plus four hex digits rather than throwing.
        /// </summary>
        public static string GetFactTag(jrjmf fact)
        {
            string str;
            return !MlstFacts.namesByFact.TryGetValue(fact, out str) ? zwsqb.ilcsh("Unknown.{0:X4}", (int)fact) : str;
        }
    }
}
